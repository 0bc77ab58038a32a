using System;

namespace ZabotaSDK.Attributes {
    /// <summary>
    /// Names the column of a model property; CorrectCaseName makes "iVANOV" into "Ivanov".
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class ZabotaProperty : Attribute {
        public string Name { get; }

        public bool CorrectCaseName { get; set; }

        public ZabotaProperty(string name) {
            Name = name;
        }
    }

    /// <summary>
    /// The property holds a phone number, formatted by ICore.BeautifyPhoneNumber.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class ZabotaPhone : Attribute {
    }

    /// <summary>
    /// The property gets no column.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class ZabotaNoSerialize : Attribute {
    }
}
