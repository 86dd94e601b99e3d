/*
 * Base type for the synchronizers. It holds the name tags and the progress and finish delegate
 * types, and LogSyncEvent writes a SyncLog row through App.GeneralDatabase.
 */
using ContactsPhone.Classes;
using ContactsPhone.DAL;
using ContactsPhone.DAL.Tables;
using ContactsPhone.Resources;
using Plugin.Connectivity;
using Plugin.SimpleLogger;
using System;
using Xamarin.Forms;

namespace ContactsPhone.Connector
{
    public abstract class GenericDataSynchronizer
    {
        public const string CALENDAR_EVENT = "Cal";
        public const string CONTACT = "C-Up";
        public const string CONTACTD = "C-Down";

        public delegate void SynchronizationProgress(double percentage, string messagse);
        public delegate void SynchronizationFinished(bool success);

        /// <summary>
        /// The row is stamped with DateTime.Now, which is local time rather than UTC.
        /// </summary>
        protected void LogSyncEvent(string objectName, string message)
        {
            App.GeneralDatabase.SaveSyncLog(new SyncLog
            {
                ObjectName = objectName,
                EventDate = DateTime.Now,
                Message = message
            });
        }
    }
}
