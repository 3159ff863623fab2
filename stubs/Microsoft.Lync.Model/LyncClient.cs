// Stand-in for the Lync 2013 client SDK (Microsoft.Lync.Model). The Lync client is a host
// program that can't run here and no registry serves its SDK, so this holds only the types and
// members that the controls call. There is no server: contacts hold only what is published on
// them, and subscriptions, conversations and meetings change nothing.
using System;
using System.Collections.Generic;
using System.Threading;

namespace Microsoft.Lync.Model
{
    public enum ContactInformationType
    {
        Activity, ActivityId, ActivityPublishingChoice, Availability, AwayMessage, Capabilities,
        CellPhone, Company, CompanyPhone, ContactEndpoints, CurrentCalendarState, Department,
        DisplayName, EmailAddresses, FirstName, GroupIds, HomePhone, IdleStartTime, LastName,
        LocalityName, Location, LocationContexts, NextCalendarStateStartTime, OtherPhone,
        PersonalNote, Photo, PhotoUri, PrimaryEmailAddress, RawPhones, TimeZone, Title, WorkEmail,
        WorkPhone
    }

    public enum PublishableContactInformationType
    {
        Availability, PersonalNote, ActivityPublishingChoice
    }

    public enum ContactAvailability
    {
        None = 0,
        Free = 3500,
        FreeIdle = 5000,
        Busy = 6500,
        BusyIdle = 7500,
        DoNotDisturb = 9500,
        TemporarilyAway = 12500,
        Away = 15500,
        Offline = 18500
    }

    public enum ContactCalendarState
    {
        Invalid, Unknown
    }

    public enum ContactEndpointType
    {
        WorkPhone, MobilePhone, VoiceMail
    }

    public enum ContactSubscriptionRefreshRate
    {
        Low, High
    }

    public class LyncClient
    {
        private static readonly LyncClient client = new LyncClient();
        private static readonly Extensibility.Automation automation = new Extensibility.Automation();

        private LyncClient()
        {
            Self = new Self();
            ContactManager = new ContactManager(Self.Contact);
            Utilities = new Utilities();
        }

        public ContactManager ContactManager { get; private set; }
        public Self Self { get; private set; }
        public Utilities Utilities { get; private set; }

        /// <summary>
        /// Both overloads return the same single instance and never fail, unlike the SDK, which
        /// throws ClientNotFoundException when the Lync client is not running.
        /// </summary>
        public static LyncClient GetClient()
        {
            return client;
        }

        public static LyncClient GetClient(bool sideBySide)
        {
            return client;
        }

        public static Extensibility.Automation GetAutomation()
        {
            return automation;
        }
    }

    public class ContactManager
    {
        private readonly Dictionary<string, Contact> contacts = new Dictionary<string, Contact>(StringComparer.OrdinalIgnoreCase);

        internal ContactManager(Contact self)
        {
            contacts.Add(self.Uri, self);
        }

        public Contact GetContactByUri(string uri)
        {
            lock (contacts)
            {
                Contact contact;
                if (!contacts.TryGetValue(uri, out contact))
                {
                    contact = new Contact(uri);
                    contacts.Add(uri, contact);
                }
                return contact;
            }
        }

        public ContactSubscription CreateSubscription()
        {
            return new ContactSubscription();
        }
    }

    public class ContactSubscription
    {
        public void AddContact(Contact contact)
        {
        }

        public void Subscribe(ContactSubscriptionRefreshRate refreshRate, IEnumerable<ContactInformationType> types)
        {
        }

        public void Unsubscribe()
        {
        }
    }

    /// <summary>
    /// This stub carries no data, unlike the SDK, whose arguments list the changed information
    /// types in ChangedContactInformation.
    /// </summary>
    public class ContactInformationChangedEventArgs : EventArgs
    {
    }

    public class Contact
    {
        private readonly Dictionary<ContactInformationType, object> information = new Dictionary<ContactInformationType, object>();

        internal Contact(string uri)
        {
            Uri = uri;
        }

        public string Uri { get; private set; }

        public event EventHandler<ContactInformationChangedEventArgs> ContactInformationChanged;

        public object GetContactInformation(ContactInformationType type)
        {
            lock (information)
            {
                object value;
                information.TryGetValue(type, out value);
                return value;
            }
        }

        internal void SetContactInformation(IDictionary<ContactInformationType, object> values)
        {
            lock (information)
            {
                foreach (KeyValuePair<ContactInformationType, object> value in values)
                {
                    information[value.Key] = value.Value;
                }
            }
            EventHandler<ContactInformationChangedEventArgs> handler = ContactInformationChanged;
            if (handler != null)
            {
                handler(this, new ContactInformationChangedEventArgs());
            }
        }
    }

    public class Self
    {
        internal Self()
        {
            // The SDK takes this URI from the user's sign-in address; here it is built from the
            // local account name.
            Contact = new Contact("sip:" + Environment.UserName);
            // Nothing is published yet, so the signed-in user's availability is None.
            Contact.SetContactInformation(new Dictionary<ContactInformationType, object> { { ContactInformationType.Availability, ContactAvailability.None } });
        }

        public Contact Contact { get; private set; }

        public IAsyncResult BeginPublishContactInformation(IDictionary<PublishableContactInformationType, object> values, AsyncCallback callback, object state)
        {
            Dictionary<ContactInformationType, object> information = new Dictionary<ContactInformationType, object>();
            foreach (KeyValuePair<PublishableContactInformationType, object> value in values)
            {
                information[(ContactInformationType)Enum.Parse(typeof(ContactInformationType), value.Key.ToString())] = value.Value;
            }
            Contact.SetContactInformation(information);
            return CompletedResult.Complete(callback, state);
        }
    }

    public class Utilities
    {
        public IAsyncResult BeginScheduleMeeting(Contact contact, string subject, AsyncCallback callback, object state)
        {
            return CompletedResult.Complete(callback, state);
        }

        public void EndScheduleMeeting(IAsyncResult result)
        {
        }
    }

    public class ContactEndpoint
    {
        public ContactEndpointType Type { get; private set; }
        public string Uri { get; private set; }
    }

    internal class CompletedResult : IAsyncResult
    {
        private CompletedResult(object state)
        {
            AsyncState = state;
        }

        public object AsyncState { get; private set; }
        public WaitHandle AsyncWaitHandle { get { return new ManualResetEvent(true); } }
        public bool CompletedSynchronously { get { return true; } }
        public bool IsCompleted { get { return true; } }

        /// <summary>
        /// The callback runs on the calling thread before any Begin method returns, unlike the SDK,
        /// where the operation completes later. So callers here see completion before their own
        /// code after the Begin call runs.
        /// </summary>
        internal static IAsyncResult Complete(AsyncCallback callback, object state)
        {
            CompletedResult result = new CompletedResult(state);
            if (callback != null)
            {
                callback(result);
            }
            return result;
        }
    }
}

namespace Microsoft.Lync.Model.Extensibility
{
    public enum AutomationModalities
    {
        InstantMessage, Audio, Video
    }

    public class Automation
    {
        internal Automation()
        {
        }

        public IAsyncResult BeginStartConversation(AutomationModalities modalities, IEnumerable<string> participantUris, IDictionary<string, object> settings, AsyncCallback callback, object state)
        {
            return CompletedResult.Complete(callback, state);
        }

        public void EndStartConversation(IAsyncResult result)
        {
        }
    }
}
