/*
 * Shows the stored sync log, newest first. The constructor builds the page, binds a new
 * SyncLogPageViewModel and then calls LoadSyncLog, which copies each database record into a
 * SyncLogItem and hands the list to the view model's Items.
 */
using ContactsPhone.Resources;
using ContactsPhone.ViewModel;
using Plugin.SimpleLogger;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ContactsPhone
{
    public partial class SyncLogPage : ContentPage
    {
        SyncLogPageViewModel ViewModel
        {
            get { return this.BindingContext as SyncLogPageViewModel; }
        }

        public SyncLogPage()
        {
            CrossSimpleLogger.Current.Debug(string.Format(Strings.MethodEntered, "SyncLogPage"));
            InitializeComponent();
            // The binding context must be assigned before LoadSyncLog runs, because the ViewModel
            // property gets its value by casting BindingContext and would be null otherwise.
            BindingContext = new SyncLogPageViewModel();
            LoadSyncLog();
        }

        private void LoadSyncLog()
        {
            CrossSimpleLogger.Current.Debug(string.Format(Strings.MethodEntered, "LoadSyncLog"));
            try
            {
                // Sorting on EventDate descending puts the latest event at the top of the list.
                var syncLogEvents = App.GeneralDatabase.GetSyncLogs().OrderByDescending(x => x.EventDate);

                List<SyncLogItem> syncLogItems = new List<SyncLogItem>();

                foreach (var e in syncLogEvents)
                {
                    syncLogItems.Add(new SyncLogItem { EventDate = e.EventDate, Message = e.Message, ObjectName = e.ObjectName });
                }

                // Items is replaced as a whole list, not filled in place.
                ViewModel.Items = syncLogItems;
                CrossSimpleLogger.Current.Debug(string.Format(Strings.MethodFinished, "LoadSyncLog"));
            }
            catch (Exception e)
            {
                // Any failure while reading or copying is logged and swallowed, so the page still
                // opens and Items is left as it was.
                CrossSimpleLogger.Current.Error(string.Format(Strings.MethodException, "LoadSyncLog"), e);
            }
        }
    }
}
