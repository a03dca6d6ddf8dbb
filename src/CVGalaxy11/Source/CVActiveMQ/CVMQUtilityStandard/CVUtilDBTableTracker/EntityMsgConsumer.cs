/*
 * Defines the base type that receives one table's change-tracking XML, plus a sample consumer that
 * reads subclient ids from it. ChangeTrackingTopicSubscriber calls ProcessMessage once per
 * registered consumer, passing the serialized ChangeTrackingTableInfo and the table type it was
 * parsed from.
 */
using System;
using System.Collections.Generic;
using GALLANIX.MQ.Base;

using ApiMsg= XmlManagedMsg.ApiMsg;

namespace GALLANIX.Util.DBTableTracker
{
    public abstract class EntityMsgConsumer
    {
        public String entityName { get; set; }
        public EntityMsgConsumer(String eName)
        {
            entityName = eName;
        }

        public NotifierLogger logger = new NotifierLogger();
        
        /// <summary>
        /// The message holds a single ChangeTrackingTableInfo, and tableType says which table it
        /// describes, so one consumer registered for several tables can tell them apart.
        /// </summary>
        public abstract void ProcessMessage(String message, TableEventRegistrationManager.TableType tableType);
    }

    public class SampleEntityConsumer: EntityMsgConsumer
    {
        public SampleEntityConsumer(String eName):base(eName){}

        public override void ProcessMessage(string message, TableEventRegistrationManager.TableType tableType)
        {
            ApiMsg.ChangeTrackingTableInfo ctTableInfo = new ApiMsg.ChangeTrackingTableInfo();

            XmlManagedMsg.XMLDecoder.ReadXml(message, ctTableInfo);

            logger.DebugLvl(
               "SampleEntityConsumer::ProcessMessage",
                10,
                "Processing changes to App_Application table from SQL. Message : [" +  message  +"]"
                );

            List<ApiMsg.ChangeTrackingRowInfo> rowEventList = ctTableInfo.ctRowList;
            List<CvEntitiesMsg.SubClientEntity> subclientRowList = new List<CvEntitiesMsg.SubClientEntity>();
            foreach (var rowEvent in rowEventList)
            {
                // Only update ("U") and insert ("I") rows are taken, and rows with any other
                // operation code are passed over. For APP_Application rows the subclient id comes
                // from the row's primary key info.
                if (rowEvent.sysChangeOperation == "U" || rowEvent.sysChangeOperation == "I")
                {
                    if (tableType == TableEventRegistrationManager.TableType.APP_Application)
                    {
                        //add to subclientlist
                        ApiMsg.AppApplicationInfo subclientInfo = rowEvent.primaryKeyInfo.APP_Application;
                        CvEntitiesMsg.SubClientEntity subclientEntity = new CvEntitiesMsg.SubClientEntity()
                        {
                            subclientId = subclientInfo.id
                        };

                        subclientRowList.Add(subclientEntity);
                    }
                }
            }

        }

    }
}
