/*
 * Record wrapping schedule windows; equality compares the list by reference, not contents.
 */
using System.Collections.Generic;
namespace Obnorix.Core.Api
{
    public sealed record ScheduleDto(List<ScheduleWindow> Windows);
}
