using System;
using Plugin.JmContacts.Abstractions;

namespace Plugin.JmContacts
{
    /// <summary>
    /// Entry point of the plug-in: Current is the platform's IJmContacts implementation.
    /// </summary>
    public static class CrossJmContacts
    {
        static readonly Lazy<IJmContacts> implementation = new Lazy<IJmContacts>(() => new JmContactsImplementation());

        public static IJmContacts Current => implementation.Value;
    }
}
