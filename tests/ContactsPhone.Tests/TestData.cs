using System;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ContactsPhone.Tests
{
    /// <summary>Points the app's and the device stand-in's data folder at a fresh temporary folder.</summary>
    public abstract class TestData : IDisposable
    {
        protected readonly string DataFolder = Path.Combine(Path.GetTempPath(), "contactsphone-tests", Guid.NewGuid().ToString("N"));

        protected TestData()
        {
            Directory.CreateDirectory(DataFolder);
            Environment.SetEnvironmentVariable("CONTACTSPHONE_DATA", DataFolder);
        }

        public virtual void Dispose()
        {
            Environment.SetEnvironmentVariable("DEVICE_ACCOUNTS", null);
        }
    }
}
