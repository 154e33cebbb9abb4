/*
 * SMS counterparts of the email and postal request shapes. They hold the sender, the options with
 * an optional schedule time and a billing tag, and the recipients. AttributesSms fixes its type in
 * the constructor.
 */
using System;
using System.Collections.Generic;

namespace Postalizzazione.MultiDialogo
{
    internal class SenderSms
    {
        /// <summary>
        /// Both aliasSender and phoneNumber are public fields, while the other members are
        /// properties.
        /// </summary>
        public string? aliasSender;
        public string? aliasUuid { get; set; }
        public string? phoneNumberUuid { get; set; }
        public string? phoneNumber;
        public string? notificationAddress { get; set; }
    }

    internal class SmsOptions
    {
        public DateTime? scheduleAt { get; set; }
        public Billing billing { get; set; } = new Billing();
    }
    internal class AttributesSms
    {
        public string type { get;set; }
        public string? topic { get; set; }
        public string message { get; set; }
        public SmsOptions options { get; set; } = new SmsOptions();
        public List<CustomData> customData { get; set; } = new List<CustomData>();
        public SenderSms sender { get; set; } = new SenderSms();
        public List<DestinatarioSms> recipients { get; set; } = new List<DestinatarioSms>();

        public AttributesSms()
        {
            // Each instance starts as "sms-queue"; CInvioMultiDialogoSms never changes it.
            this.type = "sms-queue";
        }
    }
}
