/*
 * Shows the signed-in user's own presence in the Lync client model and lets the user change it. On
 * load or Reload, the control passes its client and the user's URI to the myStatus element. It
 * then attaches a change handler to the self contact, subscribes to that contact, fills the status
 * list and reads the current data. Contact changes reach c_ContactInformationChanged, which posts
 * the text and list updates to the control's dispatcher. A list pick or Enter in the note box goes
 * through getAvail, which turns the entry text into an availability and may stage an activity in
 * ActivToPub, then through SetCurrentUserAvail, which publishes and clears it.
 */
using Microsoft.Lync.Model;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using System.Threading;
using System.Threading.Tasks;

namespace Skype4bControls
{
    /// <summary>
    /// Interaction logic for PresenceControl.xaml for lync 2013
    /// </summary>
    public partial class PresenceControl : System.Windows.Controls.UserControl
    {

        #region properties

        /// <summary>
        /// Registered under the same names as the CLR properties below, so XAML and bindings can
        /// set p_lyncClient, p_lyncSource and _bColor. The client defaults to null, and
        /// UserControl_Loaded reads its Self contact without a check, so a control with no client
        /// set ends its setup in the catch.
        /// </summary>
        public static readonly DependencyProperty PlyncClient
                               = DependencyProperty.Register("p_lyncClient", typeof(LyncClient),
                                         typeof(PresenceControl), new PropertyMetadata(null));

        public static readonly DependencyProperty PlyncSource
                               = DependencyProperty.Register("p_lyncSource", typeof(string),
                                         typeof(PresenceControl), new PropertyMetadata(string.Empty));

        /// <summary>
        /// Brush applied to the note, name and activity text on load and on Reload; it defaults to
        /// DodgerBlue.
        /// </summary>
        public static readonly DependencyProperty bColor
                               = DependencyProperty.Register("_bColor", typeof(Brush),
                                         typeof(PresenceControl), new PropertyMetadata(Brushes.DodgerBlue));

        public string p_lyncSource
        {
            get { return (string)GetValue(PlyncSource); }
            set { SetValue(PlyncSource, value); }
        }

        public LyncClient p_lyncClient
        {
            get { return (LyncClient)GetValue(PlyncClient); }
            set { SetValue(PlyncClient, value); }
        }

        public System.Windows.Media.Brush _bColor
        {
            get { return (System.Windows.Media.Brush)GetValue(bColor); }
            set { SetValue(bColor, value); }
        }


        #endregion
        /// <summary>
        /// Activity staged by getAvail for "Appear Away" and "Off Work". SetCurrentUserAvail
        /// publishes it when it is non-empty and then always clears it, so it lasts for one publish
        /// only.
        /// </summary>
        private string ActivToPub = "";

        /// <summary>
        /// The signed-in user's own contact, set in UserControl_Loaded and Reload and read by the
        /// change handler and by SetCurrentUserAvail.
        /// </summary>
        Contact c;
        ContactSubscription cs;
        Dispatcher dispatcher;

        public PresenceControl()
        {
            InitializeComponent();
        }

        private void newStatus_TextChanged(object sender, TextChangedEventArgs e)
        {

        }

        private void comboStatus_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Nothing is published for the "Away" entry, which getAvailString yields for Away,
            // FreeIdle and any unmapped availability, so showing an incoming away state does not
            // publish one.
            if (comboStatus.SelectedItem != null && comboStatus.SelectedItem.ToString() != "Away")
            {
                // The personal-note text box is passed as the note argument, so a non-empty note
                // is published as PersonalNote.
                SetCurrentUserAvail(getAvail(comboStatus.SelectedItem.ToString()), newStatus.Text);
            }
        }

        /* gets lync presence and status */
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                dispatcher = System.Windows.Threading.Dispatcher.CurrentDispatcher;
                // Hands the same client, and the user's own URI as its source, to the myStatus
                // element.
                myStatus.lyncClient = p_lyncClient;
                myStatus.lyncSource = p_lyncClient.Self.Contact.Uri;
                newStatus.Foreground = _bColor;
                userName.Foreground = _bColor;
                actName.Foreground = _bColor;

                c = p_lyncClient.Self.Contact;
                // Taken off first, so a second load adds no second handler.
                c.ContactInformationChanged -= c_ContactInformationChanged;
                c.ContactInformationChanged += c_ContactInformationChanged;
                subscribe();

                loadCombo();

                // The handler ignores its arguments, so passing nulls works; this call fills the
                // text and the list from the current contact data at once instead of waiting for
                // the first change event.
                c_ContactInformationChanged(null, null);

            }
            catch { }
        }

        /// <summary>
        /// The work is posted to this control's dispatcher at ContextIdle, so the method can be
        /// called from any thread, including the worker task in Reload. Each field is read in its
        /// own try, so one value that fails to read leaves the others to update.
        /// </summary>
        private void c_ContactInformationChanged(object sender, ContactInformationChangedEventArgs e)
        {
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                try
                {
                    try
                    {
                        newStatus.Text = (string)c.GetContactInformation(ContactInformationType.PersonalNote);
                    }
                    catch { }
                    try
                    {
                        comboStatus.SelectedItem = getAvailString((ContactAvailability)c.GetContactInformation(ContactInformationType.Availability));
                    }
                    catch { }
                    try
                    {
                        userName.Text = (string)c.GetContactInformation(ContactInformationType.DisplayName);
                    }
                    catch { }
                    try
                    {
                        actName.Text = (string)c.GetContactInformation(ContactInformationType.ActivityId);
                        // Blanks the activity when it repeats the list text: ActivityId "Busy"
                        // under the selection "Busy" shows nothing. With no selection,
                        // SelectedItem is null, the throw is caught, and the activity text stays
                        // as read.
                        if (actName.Text == comboStatus.SelectedItem.ToString())
                        {
                            actName.Text = "";
                        }
                    }
                    catch { }
                }
                catch { }
            }), DispatcherPriority.ContextIdle);
        }

        private void loadCombo()
        {
            try
            {
                // Cleared first, so a call from Reload does not duplicate the entries. These
                // strings must match those in getAvail and getAvailString exactly, because both
                // mappings compare text.
                comboStatus.Items.Clear();
                comboStatus.Items.Add("Available");
                comboStatus.Items.Add("Busy");
                comboStatus.Items.Add("Do Not Disturb");
                comboStatus.Items.Add("Be Right Back");
                comboStatus.Items.Add("Off Work");
                comboStatus.Items.Add("Appear Away");
                comboStatus.Items.Add("Away");
                comboStatus.Items.Add("Reset Status");
            }
            catch { }
        }

        private Microsoft.Lync.Model.ContactAvailability getAvail(string a)
        {
            // Unknown strings, like "Away", fall back to Away. The tests are independent, so the
            // last one that matches wins. For example, "Off Work" returns Away and also sets
            // ActivToPub to "off-work", which SetCurrentUserAvail then publishes as
            // ActivityPublishingChoice.
            Microsoft.Lync.Model.ContactAvailability ret = Microsoft.Lync.Model.ContactAvailability.Away;
            if (a == "Available") { ret = Microsoft.Lync.Model.ContactAvailability.Free; }
            if (a == "Busy") { ret = Microsoft.Lync.Model.ContactAvailability.Busy; }
            if (a == "Do Not Disturb") { ret = Microsoft.Lync.Model.ContactAvailability.DoNotDisturb; }
            if (a == "Be Right Back") { ret = Microsoft.Lync.Model.ContactAvailability.TemporarilyAway; }
            if (a == "Appear Away") { ret = Microsoft.Lync.Model.ContactAvailability.Away; ActivToPub = "Away"; }
            if (a == "Off Work") { ret = Microsoft.Lync.Model.ContactAvailability.Away; ActivToPub = "off-work"; }
            if (a == "Away") { ret = Microsoft.Lync.Model.ContactAvailability.Away; }
            if (a == "Reset Status") { ret = Microsoft.Lync.Model.ContactAvailability.None; }
            return ret;
        }

        private string getAvailString(Microsoft.Lync.Model.ContactAvailability a)
        {
            // Reverse of getAvail for the availabilities it knows. Idle variants fold into a base
            // entry (BusyIdle to "Busy", FreeIdle to "Away"), and any other value keeps "Away".
            string ret = "Away";
            if (a == Microsoft.Lync.Model.ContactAvailability.Free) { ret = "Available"; }
            if (a == Microsoft.Lync.Model.ContactAvailability.Busy) { ret = "Busy"; }
            if (a == Microsoft.Lync.Model.ContactAvailability.Away) { ret = "Away"; }
            if (a == Microsoft.Lync.Model.ContactAvailability.DoNotDisturb) { ret = "Do Not Disturb"; }
            if (a == Microsoft.Lync.Model.ContactAvailability.TemporarilyAway) { ret = "Be Right Back"; }
            if (a == Microsoft.Lync.Model.ContactAvailability.Offline) { ret = "Offline"; }
            if (a == Microsoft.Lync.Model.ContactAvailability.None) { ret = "Reset Status"; }
            if (a == Microsoft.Lync.Model.ContactAvailability.FreeIdle) { ret = "Away"; }
            if (a == Microsoft.Lync.Model.ContactAvailability.BusyIdle) { ret = "Busy"; }
            return ret;
        }


        /// <summary>
        /// Builds one publish request with only three kinds of entry: the availability when it
        /// differs from the current one, the note when it is non-empty, and the activity when
        /// ActivToPub is set. If none apply, the empty dictionary is still passed to the publish
        /// call.
        /// </summary>
        private void SetCurrentUserAvail(Microsoft.Lync.Model.ContactAvailability newState, string personalNote)
        {
            try
            {
                Dictionary<PublishableContactInformationType, object> publishedInformation = new Dictionary<PublishableContactInformationType, object>();
                if ((Microsoft.Lync.Model.ContactAvailability)c.GetContactInformation(ContactInformationType.Availability) != newState)
                {
                    publishedInformation.Add(PublishableContactInformationType.Availability, newState);
                }
                if (!string.IsNullOrEmpty(personalNote))
                {
                    publishedInformation.Add(PublishableContactInformationType.PersonalNote, personalNote);
                }
                if (!string.IsNullOrEmpty(ActivToPub))
                {
                    publishedInformation.Add(PublishableContactInformationType.ActivityPublishingChoice, ActivToPub);
                }
                // The Self object travels as async state; no callback is given, so the outcome of
                // the publish is not observed here.
                object[] asynchState = new object[]
                 {
                     p_lyncClient.Self
                 };
                p_lyncClient.Self.BeginPublishContactInformation(publishedInformation, null, asynchState);
            }
            catch { }
            // Outside the try, so the staged activity is dropped even when reading or publishing
            // throws.
            ActivToPub = "";
        }

        private void subscribe()
        {
            try
            {
                // Each call replaces the subscription, so the previous one is ended first.
                if (cs != null) { cs.Unsubscribe(); }
                cs = p_lyncClient.ContactManager.CreateSubscription();
                cs.AddContact(c);
                // Asks for High-rate refresh of the user's availability, activity and photo.
                List<ContactInformationType> cList = new List<ContactInformationType>();
                cList.Add(ContactInformationType.Availability);
                cList.Add(ContactInformationType.ActivityId);
                cList.Add(ContactInformationType.Photo);
                cs.Subscribe(ContactSubscriptionRefreshRate.High, cList);
            }
            catch { }
        }

        private void newStatus_KeyUp(object sender, KeyEventArgs e)
        {
            try
            {
                // Key.Return and Key.Enter share one value in WPF, so either test alone would
                // match; the non-short-circuit | evaluates both. With no list selection, the
                // ToString call throws, the catch takes it, and nothing is published.
                if (e.Key == Key.Return | e.Key == Key.Enter)
                {
                    SetCurrentUserAvail(getAvail(comboStatus.SelectedItem.ToString()), newStatus.Text);
                }
            }
            catch { }
        }

        public void Reload()
        {
            try
            {
                dispatcher = System.Windows.Threading.Dispatcher.CurrentDispatcher;
                // The setup is posted at ContextIdle, and the refresh on the next line posts its
                // own work at the same priority after it, so the refresh reads c only once the
                // setup has reset it.
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    loadCombo();
                    myStatus.lyncClient = p_lyncClient;
                    myStatus.lyncSource = p_lyncClient.Self.Contact.Uri;
                    newStatus.Foreground = _bColor;
                    userName.Foreground = _bColor;
                    actName.Foreground = _bColor;

                    c = p_lyncClient.Self.Contact;
                    c.ContactInformationChanged -= c_ContactInformationChanged;
                    c.ContactInformationChanged += c_ContactInformationChanged;
                    subscribe();

                    // Makes the myStatus element reload too, after its client and source are set
                    // above.
                    myStatus.reloadStatus();
                }), DispatcherPriority.ContextIdle, null);
                c_ContactInformationChanged(null, null);
            }
            catch { }
            try
            {
                // Retries the subscription and the refresh 20 seconds later on a worker thread.
                // subscribe reads the client property, so it runs on the UI dispatcher;
                // c_ContactInformationChanged posts its own work there, so it may be called here.
                Task.Factory.StartNew(() =>
                {
                    Thread.Sleep(20000);
                    this.Dispatcher.BeginInvoke(new Action(subscribe));
                    c_ContactInformationChanged(null, null);
                });
            }
            catch { }
        }
    }
}
