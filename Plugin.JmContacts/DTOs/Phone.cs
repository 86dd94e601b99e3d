/*
 * A phone record pairing number and type in DataItems that start clean; IsDirty is true once
 * either Value is set, even to an equal value.
 */
using System;

namespace Plugin.JmContacts.DTOs
{
    public class Phone : DataRecord
    {
        public DataItem<PhoneType> PhoneType { get; set; }
        public DataItem<string> Number { get; set; }

        public override bool IsDirty()
        {
            return this.PhoneType.IsDirty || Number.IsDirty;
        }

        public Phone(string dataId, string phoneNumber, PhoneType phoneType) : base(dataId)
        {
            Number = new DataItem<String>(phoneNumber);
            this.PhoneType = new DataItem<PhoneType>(phoneType);
        }

    }
}
