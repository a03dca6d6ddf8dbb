/*
 * Starts a change tracking subscriber at the address in the first argument, or a local broker by
 * default, with the module name in the second argument when given. It registers a sample consumer
 * for the APP_Application table and then waits for console input.
 */
using System;

namespace GALLANIX.Util.DBTableTracker.Example
{
    /// <summary>
    /// Usage: ChangeTrackingListener [address, default stomp://127.0.0.1:61613] [module name]
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            string address = args.Length > 0 ? args[0] : "stomp://127.0.0.1:61613";
            ChangeTrackingTopicSubscriber subscriber = args.Length > 1
                ? new ChangeTrackingTopicSubscriber(address, args[1])
                : new ChangeTrackingTopicSubscriber(address);
            subscriber.AddEntityChangeTrackingConsumer(new SampleEntityConsumer("SubClient"), TableEventRegistrationManager.TableType.APP_Application);

            Console.WriteLine("Listening for change tracking messages; press Enter to stop.");
            // Blocking here keeps Main from returning while messages arrive.
            Console.ReadLine();
        }
    }
}
