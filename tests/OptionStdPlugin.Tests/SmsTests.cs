/*
 * Exercises SMS settings, sending, arrival and reading. One shared card is registered; a second
 * card's only operator is barred, and it holds stored messages. Sending and settings facts first
 * wait for the plugin's SMS configuration to fill the service centre.
 */
using MelsatiaMobile;
using Xunit;

namespace OptionStdPlugin.Tests
{
    public class SmsTests : IClassFixture<DefaultCard>
    {
        private readonly DefaultCard host;

        public SmsTests(DefaultCard host)
        {
            this.host = host;
        }

        /// <summary>
        /// Only numbers starting with '+' are marked international. This helper is internal static
        /// so that UnregisteredSmsTests can reuse it.
        /// </summary>
        internal static SMSInfo message(string number, string text)
        {
            SMSInfo message = new SMSInfo();
            message.PhoneNo = number;
            message.Message = text;
            if (number.StartsWith("+"))
            {
                message.TypeOfAddress_Of_Phone.TypeOfNumber = TypOfNum.InternationalNumber;
            }
            return message;
        }

        [Fact]
        public void Settings_ReadAndWriteTheCardsSmsSettings()
        {
            // The settings read back only once configuration has filled in the card's service
            // centre.
            Assert.Equal(host.Card.ServiceCentre, host.ConfiguredSettings().ServiceCentreNo);

            SMSSettings settings = new SMSSettings();
            settings.ServiceCentreNo = "+447700900099";
            settings.RequestSMSDelivery = true;
            settings.MessageClass = MessageClass.Class1;
            settings.ValidityPeriod = 167;
            host.Plugin.Settings = settings;
            Assert.Equal("+447700900099", host.Card.ServiceCentre);
            // The card's parameter list is compared with fixed values. The second value is the
            // validity period of 167 that was written.
            Assert.Equal(new int[] { 49, 167, 0, 241 }, host.Card.SmsParameters);

            settings.RequestSMSDelivery = false;
            settings.MessageClass = MessageClass.Class3;
            host.Plugin.Settings = settings;
            // With the delivery request off and the class changed, only the first and last
            // parameters change; the validity and the 0 stay.
            Assert.Equal(new int[] { 17, 167, 0, 243 }, host.Card.SmsParameters);
            // The getter returns the very object last assigned.
            Assert.Same(settings, host.Plugin.Settings);
        }

        [Fact]
        public void SendSMS_GivesTheMessageReference()
        {
            host.ConfiguredSettings();
            Assert.True(host.Plugin.SendSMS(message("07700900123", "national")) > 0);
            // The number type goes out as 129 for a national number and 145 for one starting with
            // '+'.
            Assert.True(host.Card.Received("AT+CMGS=\"07700900123\",129"));
            Assert.True(host.Plugin.SendSMS(message("+447700900123", "international")) > 0);
            Assert.True(host.Card.Received("AT+CMGS=\"+447700900123\",145"));
        }

        [Fact]
        public void SMSArrived_BringsAMessageToTheOwnNumber()
        {
            host.ConfiguredSettings();
            Assert.True(host.Plugin.SendSMS(message(host.Card.OwnNumber, "back to me")) > 0);
            // A message sent to the card's own number must come back through SMSArrived within 45
            // seconds.
            Assert.True(host.WaitFor("SMSArrived " + host.Card.OwnNumber + " back to me", 0, 45));
        }
    }

    public class UnregisteredCard : Host
    {
        public UnregisteredCard() : base(card())
        {
        }

        private static RecordingCard card()
        {
            RecordingCard card = new RecordingCard();
            // Barring the home operator leaves this card unregistered. Of its three stored
            // messages, one is already read.
            card.Operators[0].Forbidden = true;
            card.Messages.Add(new DataCard.Message("REC READ", "+447700900005", "old"));
            card.Messages.Add(new DataCard.Message("REC UNREAD", "+447700900006", "first"));
            card.Messages.Add(new DataCard.Message("REC UNREAD", "07700900007", "second, with a comma"));
            return card;
        }
    }

    public class UnregisteredSmsTests : IClassFixture<UnregisteredCard>
    {
        private readonly UnregisteredCard host;

        public UnregisteredSmsTests(UnregisteredCard host)
        {
            this.host = host;
        }

        [Fact]
        public void ReadAllSMS_GivesTheUnreadMessagesOnce()
        {
            SMSInfo[] unread = host.Plugin.ReadAllSMS(SMSFlag.Received_Unread);
            // Only the two unread messages come back, in stored order, with the comma kept. A
            // second read returns none, so reading clears their unread state.
            Assert.Equal(2, unread.Length);
            Assert.Equal("+447700900006", unread[0].PhoneNo);
            Assert.Equal("first", unread[0].Message);
            Assert.Equal("07700900007", unread[1].PhoneNo);
            Assert.Equal("second, with a comma", unread[1].Message);
            Assert.Empty(host.Plugin.ReadAllSMS(SMSFlag.Received_Unread));
        }

        [Fact]
        public void SendSMS_WithoutANetwork_GivesZero()
        {
            host.ConfiguredSettings();
            // Without registration, SendSMS returns 0 instead of a message reference.
            Assert.Equal(0, host.Plugin.SendSMS(SmsTests.message(host.Card.OwnNumber, "no network")));
        }
    }
}
