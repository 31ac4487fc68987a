/*
 * Holds shared names for a mutex and a startup event, plus a startup timeout value.
 */
namespace Agilent.CommandExpert.Common
{
    public class EventConstants
    {
        public const string ICDBMutexName = "ICDB";
        public const string ICDBStartupEventName = "ICDBStartup";
        public const int ICDBStartupTimeout = 10000;
    }
}
