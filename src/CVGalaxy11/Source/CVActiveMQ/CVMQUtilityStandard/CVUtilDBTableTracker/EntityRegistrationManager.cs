/*
 * Keeps, per TableType, the list of consumers that want change notifications for that table.
 * Registrations are added and removed by consumer object and read back by GetRegistrations, which
 * ChangeTrackingTopicSubscriber uses when it dispatches a message. A shared Instance exists, but
 * the public constructor also allows independent managers, each with its own registration map.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using GALLANIX.MQ.Base;

namespace GALLANIX.Util.DBTableTracker
{
    public class TableEventRegistrationManager
    {
        public NotifierLogger logger = new NotifierLogger();
        private static TableEventRegistrationManager instance = null;
        private static Object lockObj = new object();

        public enum TableType
        {
            JMJobStats,
            APP_ClientProp,
            APP_ClientGroupAssoc,
            JMBkpStats,
            JMRestoreStats,
            JMAdminJobStatsTable,
            APP_Client,
            UMUsers,
            APP_SubClientProp,
            APP_Application,
        }

        /// <summary>
        /// public to create a separate instance of registration manager if needed.
        /// </summary>
        public TableEventRegistrationManager() {}
        
        /// <summary>
        /// Singleton instance
        /// </summary>
        public static TableEventRegistrationManager Instance
        {
            get
            {
                if (instance == null)
                {
                    // Double-checked locking: the second null test inside the lock stops two
                    // threads that both saw null from each creating an instance.
                    lock (lockObj)
                    {
                        if (instance == null)
                        {
                            instance = new TableEventRegistrationManager();
                        }
                    }
                }

                return instance;
            }
        }

        private ConcurrentDictionary<TableType, List<EntityMsgConsumer>> registrationCache = new ConcurrentDictionary<TableType, List<EntityMsgConsumer>>();
        
        /// <summary>
        /// Duplicate checks use List.Contains, which falls back to reference equality because
        /// neither consumer class here overrides Equals. So the same object registered twice is
        /// stored once, while two objects with the same entityName are both kept.
        /// </summary>
        public void AddRegistration(TableType tableType, EntityMsgConsumer consumer){
            logger.DebugLvl("AddRegistration", 5, "Registering [{0}] for table [{1}]", consumer.ToString(), tableType.ToString());
            if (registrationCache.ContainsKey(tableType))
            {
                List<EntityMsgConsumer> consumerList = registrationCache[tableType];
                if(!consumerList.Contains(consumer))
                {
                    consumerList.Add(consumer);
                }
            }
            else
            {
                List<EntityMsgConsumer> consumerList = new List<EntityMsgConsumer>();
                consumerList.Add(consumer);
                registrationCache[tableType] = consumerList;
            }
        }
        
        /// <summary>
        /// Returns false when the table type has no list or the consumer is not in it. A list
        /// emptied by removals stays in the map.
        /// </summary>
        public bool RemoveRegistration(TableType tableType, EntityMsgConsumer consumer){
            logger.DebugLvl("RemoveRegistration", 5, "Removing Registration [{0}] for table [{1}]", consumer.ToString(), tableType.ToString());

            List<EntityMsgConsumer> consumerList;
            if (!registrationCache.TryGetValue(tableType, out consumerList))
            {
                return false;
            }
            return consumerList.Remove(consumer);
        }
        
        /// <summary>
        /// Returns the stored list itself, so later adds and removes show through it. An unknown
        /// type gets a fresh empty list that is not stored, so adding to it registers nothing.
        /// </summary>
        public List<EntityMsgConsumer> GetRegistrations(TableType tableType){
            if (registrationCache.ContainsKey(tableType))
            {
                return registrationCache[tableType];
            }
            else
            {
                return new List<EntityMsgConsumer>();
            }
        }
    }
}
