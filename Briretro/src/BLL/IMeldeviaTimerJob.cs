/*
 * Contract for a named recurring job, with a default interval and timeout.
 */
namespace Briretro.BLL
{
    public interface IMeldeviaTimerJob
    {
        int DefaultIntervalInMinutes { get; }

        string Name { get; }

        int TimeoutAfterHoursDefaultValue { get; }

        void Execute();
    }
}
