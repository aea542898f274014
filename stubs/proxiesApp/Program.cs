using System.Threading;

namespace proxiesApp{
	/// <summary>
	/// Stand-in for the smart-card signing helper that TorroFen starts; it signs nothing. It takes
	/// the arguments TorroFen hands on and, as there is no card behind it, raises NoSmartCardEvent
	/// and exits.
	/// </summary>
	class Program{
        static void Main(string[] args)
        {
            bool isNew;

            // Opened as TorroFen creates it, so the event is had whether or not it is seen here.
            EventWaitHandle eventNoSmartCardHandler = new EventWaitHandle(false, EventResetMode.AutoReset, "NoSmartCardEvent", out isNew);
            eventNoSmartCardHandler.Set();
        }
    }

}
