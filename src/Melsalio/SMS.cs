/*
 * Sends one text or picture message through Twilio and reports the outcome as a string: null if
 * either number is not ten characters, "0" after the send returns, or the exception message if
 * anything in the try fails.
 */
using System;
using Twilio;
using System.Collections.Generic;
using Twilio.Rest.Api.V2010.Account;
using Twilio.Types;
using Twilio.Clients;



namespace Melsalio
{
    public class SMS
    {
        public static string Send(string from, string to, string text, string media)
        {
            if (from.Length != 10)
            {
                return null;
            }

            // A ten-character number gets a US prefix, so 5551234567 becomes +15551234567.
            from = "+1" + from;

            if (to.Length != 10)
            {
                return null;
            }

            to = "+1" + to;

            // Stays null when media is null or empty, so only the text is sent.
            List<Uri> mediaUrl = null;

            try {
                if (media != null && media.Length > 0) {
                    mediaUrl = new List<Uri>();
                    // A malformed link throws here, and its message is returned.
                    mediaUrl.Add(new Uri(media));
                }
                string accountSID = "YOUR_ACCOUNT_SID";
                string authToken = "YOUR_AUTH_TOKEN";
                // The global client must be initialised before MessageResource.Create, which sends
                // through it.
                TwilioClient.Init(accountSID, authToken);

                var message = MessageResource.Create(
                    to: new PhoneNumber(to),
                    from: new PhoneNumber(from),
                    body: text,
                    mediaUrl: mediaUrl
                );

                Console.WriteLine(message.Status.ToString());
                return "0";
            } catch(Exception ex) {
                Console.WriteLine(ex.Message);
                Console.WriteLine(ex.StackTrace);
                return ex.Message;
            }
        }
    }
}
