/*
 * Holds an account's name, type and a flag marking the device default account.
 */
using System;

namespace Plugin.JmContacts.DTOs
{
    public class Account
    {
        public string Name;
        public string Type;
        public bool DeviceDefault;
    }
}
