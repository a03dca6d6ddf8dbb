/*
 * Receives change-tracking messages from a message-queue virtual topic and hands each changed
 * table's data to the consumers registered for that table. The constructor builds the subscriber
 * and attaches CT_OnMessageReceived as its handler. AddEntityChangeTrackingConsumer fills a
 * registration manager owned by this instance, not the shared Instance. Each incoming XML message
 * is decoded into a ChangeTracking object, and its table entries are matched to TableType names.
 * Every matching entry is re-encoded and passed to ProcessMessage of each consumer registered for
 * that type.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using GALLANIX.MQ.Base;

using ApiMsg= XmlManagedMsg.ApiMsg;

namespace GALLANIX.Util.DBTableTracker
{
    public class ChangeTrackingTopicSubscriber
    {
        private TopicSubscriber subscriber;
        public const string topicName = "CHANGE_TRACKING";

        private NotifierLogger logger = new NotifierLogger();
        private TableEventRegistrationManager TRManager = new TableEventRegistrationManager();

        public ChangeTrackingTopicSubscriber(String topicAddress)
        {
            SetupSubscriber(topicAddress);
            SetupEntityRegistration();
        }

        public ChangeTrackingTopicSubscriber(String topicAddress, string moduleName)
        {
            SetupSubscriber(topicAddress, moduleName);
            SetupEntityRegistration();
        }


        /// <summary>
        /// The caller name changes only the consumer name, never the topic. With caller "Alerts"
        /// the consumer is "Consumer.AlertsMatcher.VirtualTopic.CHANGE_TRACKING". With a null or
        /// empty caller it becomes "Consumer.CHANGE_TRACKINGMatcher.VirtualTopic.CHANGE_TRACKING",
        /// so subscribers built with the same module name share one consumer name.
        /// </summary>
        private void SetupSubscriber(String topicAddress, string caller = null) {
            string consumerMatcher = string.Format(
                "{0}Matcher",
                !string.IsNullOrEmpty(caller) ? caller : topicName
                );
            string consumerName = string.Format(
                "Consumer.{0}.VirtualTopic.{1}",
                consumerMatcher,
                topicName
                );
            string topic = string.Format(
                 "VirtualTopic.{0}",
                 topicName
                 );

            subscriber = new TopicSubscriber(topic, topicAddress, consumerName);

            subscriber.OnMessageReceived += new QMessageReceivedDelegate(CT_OnMessageReceived);
        }

        public void AddEntityChangeTrackingConsumer(EntityMsgConsumer consumer, TableEventRegistrationManager.TableType tableType)
        {
            logger.DebugLvl("EntityChangeTrackingConsumer", 5, "Adding a change tracking consumer for entity [{0}], table Type [{1}]", consumer.entityName, tableType);
            TRManager.AddRegistration(tableType, consumer);
        }

        private void SetupEntityRegistration()
        {
            //Will add modules where necessary explicitly
        }

        private void CT_OnMessageReceived(string message)
        {
            logger.DebugLvl("CTSubscriber_OnMessageReceived", 5, "Received message: [{0}]", message);

            ApiMsg.ChangeTracking ctMsg = new ApiMsg.ChangeTracking();

            XmlManagedMsg.XMLDecoder.ReadXml(message,  ctMsg);
            
            foreach (var tableInfo in ctMsg.ctTableList)
            {
                TableEventRegistrationManager.TableType tableType;
                // Table names must match a TableType member exactly, since Enum.TryParse without
                // the ignoreCase flag is case-sensitive. Unmatched names are logged and skipped,
                // with the same log text as a known table that has no consumers.
                if (Enum.TryParse(tableInfo.name, out tableType))
                {
                    logger.DebugLvl("CTSubscriber_OnMessageReceived", 5, "Sending message to registered entities for table [{0}]", tableInfo.name);
                    //Get consumer list for that table and send the message.
                    List<EntityMsgConsumer> consumerList = TRManager.GetRegistrations(tableType);
                    if (consumerList.Count > 0)
                    {
                        foreach (var consumer in consumerList)
                        {
                            // Each consumer receives the XML of just this one table entry, not the
                            // whole incoming message, and it is encoded afresh for every consumer.
                            String consumerMessage = XmlManagedMsg.XMLEncoder.encode(tableInfo);
                            logger.DebugLvl("CTSubscriber_OnMessageReceived", 5, "Sending [{0}] to consumer [{1}]", consumerMessage, consumer.entityName);
                            consumer.ProcessMessage(consumerMessage, tableType);
                        }
                    }
                    else
                    {
                        logger.DebugLvl("CTSubscriber_OnMessageReceived", 5, "Did not find any registrations for [{0}]", tableInfo.name);
                    }
                }
                else
                {
                    logger.DebugLvl("CTSubscriber_OnMessageReceived", 5, "Did not find any registrations for [{0}]", tableInfo.name);
                }
            }
        }
    }
}
