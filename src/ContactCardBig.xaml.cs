/*
 * Shows one contact's presence and profile from the running Lync client and offers buttons and
 * clickable fields that start conversations with that contact. On load the control resolves a
 * client, looks up the contact by the lyncSource URI, hooks its information-changed event and
 * subscribes to updates. The change handler moves to the UI thread and refills every text field,
 * each in its own try, so one missing value leaves only that field as it was. The contact field c
 * is shared by the handler and every click handler, so those do something only after a load has
 * set it; reloadStatus and GotFocus run the whole load again.
 */
namespace Skype4bControls
{
    using Microsoft.Lync.Model;
    using Microsoft.Lync.Model.Extensibility;
    using System;
    using System.Collections.Generic;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using System.Windows.Media;
    using System.Windows.Media.Animation;
    using System.Windows.Threading;
    using System.Threading;
    using System.Threading.Tasks;

    /// <summary>
    /// Interaction logic for ContactCardBig.xaml
    /// </summary>
    public partial class ContactCardBig : UserControl
    {

        #region Properties

        /// <summary>
        /// Registered under the name "p_lyncClient", which matches the CLR wrapper rather than this
        /// field's name. The null default means Loaded fetches a client itself unless one was
        /// supplied.
        /// </summary>
        public static readonly DependencyProperty PlyncClient = DependencyProperty.Register("p_lyncClient", typeof(LyncClient), typeof(ContactCardBig), new PropertyMetadata(null));
        /// <summary>
        /// Registered as "lyncSource". The empty-string default is passed as-is to the contact
        /// lookup in Loaded, and the child myStatus control receives it too.
        /// </summary>
        public static readonly DependencyProperty PlyncSource = DependencyProperty.Register("lyncSource", typeof(string), typeof(ContactCardBig), new PropertyMetadata(string.Empty));
        /// <summary>
        /// Brush registered as "bColor", while its CLR wrapper is named _bColor. Defaults to
        /// DodgerBlue; nothing in this code-behind reads it.
        /// </summary>
        public static readonly DependencyProperty bColor = DependencyProperty.Register("bColor", typeof(System.Windows.Media.Brush), typeof(ContactCardBig), new PropertyMetadata(Brushes.DodgerBlue));

        /// <summary>
        /// The wrappers only call GetValue and SetValue, so values set from XAML, bindings or code
        /// all land in the same dependency-property store.
        /// </summary>
        public string lyncSource { get { return (string)GetValue(PlyncSource); } set { SetValue(PlyncSource, value); } }
        public System.Windows.Media.Brush _bColor { get { return (System.Windows.Media.Brush)GetValue(bColor); } set { SetValue(bColor, value); } }
        public LyncClient p_lyncClient { get { return (LyncClient)GetValue(PlyncClient); } set { SetValue(PlyncClient, value); } }

        #endregion

        #region Initialization

        /// <summary>
        /// The contact being shown. It is null until a load reaches the lookup, so until then each
        /// click handler throws inside its own try and does nothing.
        /// </summary>
        private Contact c;
        /// <summary>
        /// The live subscription for c. subscribe() ends it and replaces it on each reload.
        /// </summary>
        private ContactSubscription subscription;
        Dispatcher dispatcher;

        public ContactCardBig()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Also runs from reloadStatus with null arguments, which are never read. Steps in order:
        /// clear fields, resolve the client, bind the child status control, swap the contact and
        /// its handler, subscribe, then refresh several times.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {

            Foreground = System.Windows.Media.Brushes.Black;

            // Only these four fields are cleared. Note, company, phones and the others keep their
            // old text until the handler overwrites them.
            userCalendar.Text = "";
            userStatus.Text = "";
            userDept.Text = "";
            userTitle.Text = "";

            try
            {
                // A client already supplied through p_lyncClient is kept. Only a null value leads
                // to fetching one.
                if (p_lyncClient == null) { p_lyncClient = LyncClient.GetClient(false); }
            }
            catch
            {
                // Retries the same call once; a second failure means no client runs, and loading
                // stops.
                try { p_lyncClient = LyncClient.GetClient(false); } catch { return; }
            }

            try
            {
                dispatcher = System.Windows.Threading.Dispatcher.CurrentDispatcher;
                // The child myStatus control gets the same client and URI, so both show the same
                // contact.
                myStatus.lyncClient = p_lyncClient;
                myStatus.lyncSource = lyncSource;
                // lyncSource must be a SIP URI the contact manager can resolve. Any failure from
                // here on is swallowed, leaving the card partly filled. The handler comes off the
                // previous contact first, so repeated loads through reloadStatus add no second one.
                if (c != null) { c.ContactInformationChanged -= c_ContactInformationChanged; }
                c = p_lyncClient.ContactManager.GetContactByUri(lyncSource);
                c.ContactInformationChanged += c_ContactInformationChanged;
                // Shows the raw URI at once. The handler later replaces it with the display name.
                userName.Text = c.Uri;
                subscribe();
                // Calls the handler three times about half a second apart on a pool thread,
                // passing nulls that the handler ignores. Each call only queues a UI update, so
                // values the client fills in during the first second after subscribing still reach
                // the card even if no change event arrives for them.
                Task.Factory.StartNew(() =>
                {
                    c_ContactInformationChanged(null, null);
                    Thread.Sleep(500);
                    c_ContactInformationChanged(null, null);
                    Thread.Sleep(500);
                    c_ContactInformationChanged(null, null);
                });
            }
            catch
            {


            }

        }

        /// <summary>
        /// Detaching stops the client from raising events into a card that is off screen.
        /// </summary>
        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            // Loaded attaches the handler again when the card comes back.
            if (c != null) { c.ContactInformationChanged -= c_ContactInformationChanged; }
        }

        /// <summary>
        /// Any failure while creating or filling the subscription is swallowed. The card then shows
        /// only what the contact already holds.
        /// </summary>
        private void subscribe()
        {
            try
            {
                // The subscription asks the server to push updates for the listed fields.
                // PersonalNote and Company are read in the handler but are not in this list. A
                // reload replaces the subscription, so the previous one is ended first.
                if (subscription != null) { subscription.Unsubscribe(); }
                // The subscription comes from the same client as c and holds only that one
                // contact.
                subscription = p_lyncClient.ContactManager.CreateSubscription();
                subscription.AddContact(c);

                List<ContactInformationType> forGetCI = new List<ContactInformationType>();
                forGetCI.Add(ContactInformationType.Availability);
                forGetCI.Add(ContactInformationType.Activity);
                forGetCI.Add(ContactInformationType.Department);
                forGetCI.Add(ContactInformationType.CurrentCalendarState);
                forGetCI.Add(ContactInformationType.LocationContexts);
                forGetCI.Add(ContactInformationType.DisplayName);
                forGetCI.Add(ContactInformationType.PrimaryEmailAddress);
                forGetCI.Add(ContactInformationType.Title);
                forGetCI.Add(ContactInformationType.TimeZone);
                forGetCI.Add(ContactInformationType.Location);
                forGetCI.Add(ContactInformationType.LocalityName);
                forGetCI.Add(ContactInformationType.NextCalendarStateStartTime);
                forGetCI.Add(ContactInformationType.ContactEndpoints);
                forGetCI.Add(ContactInformationType.RawPhones);
                forGetCI.Add(ContactInformationType.Capabilities);
                forGetCI.Add(ContactInformationType.IdleStartTime);
                forGetCI.Add(ContactInformationType.GroupIds);
                forGetCI.Add(ContactInformationType.PhotoUri);
                forGetCI.Add(ContactInformationType.FirstName);
                forGetCI.Add(ContactInformationType.LastName);

                // High refresh rate asks for the quickest update cycle the SDK offers for these
                // fields.
                subscription.Subscribe(ContactSubscriptionRefreshRate.High, forGetCI);

            }
            catch
            {
            }
        }

        /// <summary>
        /// Can be raised on an SDK thread or on the pool thread from Loaded, so every control write
        /// is queued through BeginInvoke at Background priority. sender and e are never read, which
        /// is what lets Loaded pass nulls.
        /// </summary>
        private void c_ContactInformationChanged(object sender, ContactInformationChangedEventArgs e)
        {
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                try
                {


                    try
                    {
                        userNote.Text = (string)c.GetContactInformation(ContactInformationType.PersonalNote);
                    }
                    catch
                    {

                    }

                    try
                    {
                        // A failed read leaves the earlier text, at first the URI written by
                        // Loaded.
                        userName.Text = (string)c.GetContactInformation(ContactInformationType.DisplayName);
                    }
                    catch
                    {



                    }

                    try
                    {
                        // A display name that is empty or starts with "+", such as a phone number,
                        // is replaced by first and last name joined with a space. If either part
                        // is missing, the cast or concatenation may still give a partial name such
                        // as " Lee".
                        if (string.IsNullOrEmpty(userName.Text) | userName.Text.StartsWith("+"))
                        {
                            userName.Text = (string)c.GetContactInformation(ContactInformationType.FirstName) + " " + (string)c.GetContactInformation(ContactInformationType.LastName);
                        }
                    }
                    catch
                    {
                    }


                    try
                    {
                        // The two trailing spaces separate the activity from the idle time
                        // appended below.
                        userStatus.Text = (string)c.GetContactInformation(ContactInformationType.Activity) + "  ";
                    }
                    catch
                    {

                    }

                    try
                    {
                        // Trimming makes the two-space suffix alone count as empty, which gives
                        // the "Presence Unknown" text.
                        if (string.IsNullOrEmpty(userStatus.Text.Trim()))
                        {
                            userStatus.Text = "Presence Unknown";
                        }
                    }
                    catch
                    {

                    }


                    try
                    {
                        string dtime = " ";
                        // When no idle start is available, the unboxing cast throws and nothing is
                        // appended, so the status stays as the activity text.
                        DateTime idleStart = (DateTime)c.GetContactInformation(ContactInformationType.IdleStartTime);
                        // The span is now minus the idle start. For example, an idle start 90
                        // minutes ago gives 1.5 hours, which rounds to "2 Hours"; 30 minutes ago
                        // gives "30 Minutes".
                        TimeSpan idleSpan = DateTime.Now.Subtract(idleStart);
                        // Only a span strictly over one hour switches to hours, so exactly 60
                        // minutes shows "60 Minutes". Convert.ToInt32 rounds halves to even: 2.5
                        // hours shows "2 Hours", 3.5 hours shows "4 Hours".
                        if (idleSpan.TotalHours > 1)
                        {
                            int hours = Convert.ToInt32(idleSpan.TotalHours);
                            dtime = hours.ToString() + " Hours  ";
                        }
                        else
                        {
                            dtime = Convert.ToInt32(idleSpan.TotalMinutes).ToString() + " Minutes  ";
                        }
                        if (!string.IsNullOrEmpty(dtime)) { userStatus.Text += dtime; }


                    }
                    catch
                    {
                    }

                    try
                    {
                        ContactCalendarState state = ContactCalendarState.Unknown;
                        // The end time is read first. If that read throws, the whole block is
                        // skipped and userCalendar keeps the empty text set on load, even when a
                        // calendar state exists.
                        DateTime until = (DateTime)c.GetContactInformation(ContactInformationType.NextCalendarStateStartTime);
                        bool isOn = false;
                        try
                        {
                            // isOn becomes true only when the state cast succeeds. Otherwise the
                            // text reads "No Calendar".
                            state = (ContactCalendarState)c.GetContactInformation(ContactInformationType.CurrentCalendarState);
                            isOn = true;
                        }
                        catch
                        {
                        }
                        if (isOn)
                        {
                            // For example, a Busy state gives "Busy until" followed by the local
                            // time. ToLocalTime treats a value of Unspecified kind as UTC.
                            userCalendar.Text = state.ToString() + " until " + until.ToLocalTime().ToString();
                            userCalendar.Text = userCalendar.Text.Trim();
                        }
                        else
                        {
                            userCalendar.Text = "No Calendar";
                            userCalendar.Text = userCalendar.Text.Trim();
                        }
                    }
                    catch
                    {

                    }

                    try
                    {
                        userTitle.Text = (string)c.GetContactInformation(ContactInformationType.Title);
                    }
                    catch
                    {

                    }

                    try
                    {
                        userDept.Text = (string)c.GetContactInformation(ContactInformationType.Department);
                    }
                    catch
                    {

                    }

                    try
                    {
                        txtCompany.Text = (string)c.GetContactInformation(ContactInformationType.Company);
                    }
                    catch
                    {
                    }

                    try
                    {
                        txtTZ.Text = (string)c.GetContactInformation(ContactInformationType.TimeZone);
                    }
                    catch
                    {
                    }

                    try
                    {
                        txtEmail.Text = (string)c.GetContactInformation(ContactInformationType.PrimaryEmailAddress);
                    }
                    catch
                    {
                    }


                    try
                    {
                        txtLocation.Text = (string)c.GetContactInformation(ContactInformationType.Location);
                    }
                    catch
                    {
                    }

                    try
                    {
                        txtCap.Text = (string)c.GetContactInformation(ContactInformationType.Capabilities);
                    }
                    catch
                    {
                    }

                    try
                    {

                        // The endpoint list is cast to List<object>, so a different runtime type
                        // skips every phone field. Repeated types overwrite, so the last work or
                        // mobile endpoint wins. Voicemail shows fixed text because its click
                        // handler looks up the endpoint itself. Types that are absent leave their
                        // field's earlier text.
                        foreach (ContactEndpoint endpoint in (List<object>)c.GetContactInformation(ContactInformationType.ContactEndpoints))
                        {
                            if (endpoint.Type == ContactEndpointType.WorkPhone)
                            {
                                txtWork.Text = endpoint.Uri;
                            }
                            if (endpoint.Type == ContactEndpointType.MobilePhone)
                            {
                                txtMobile.Text = endpoint.Uri;
                            }
                            if (endpoint.Type == ContactEndpointType.VoiceMail)
                            {
                                txtVM.Text = "Click Here";
                            }

                        }

                    }
                    catch
                    {
                    }
                }
                catch
                {
                }

                try
                {
                    // Sits outside the outer try, so capabilities are read even if the outer block
                    // stops early.
                    txtCap.Text = (string)c.GetContactInformation(ContactInformationType.Capabilities);
                }
                catch
                {
                }

            }), System.Windows.Threading.DispatcherPriority.Background);


        }

        #endregion

        private void conButton_Click(object sender, RoutedEventArgs e)
        {

        }

        /// <summary>
        /// Starts a video conversation with the contact's URI through the Automation API, which
        /// GetAutomation gets on its own and not through p_lyncClient. The callback completes the
        /// asynchronous start and discards any error, such as a cancelled window.
        /// </summary>
        private void videoButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                List<string> participants = new List<string>();
                participants.Add(c.Uri);

                LyncClient.GetAutomation().BeginStartConversation(AutomationModalities.Video, participants, null, ar =>
                    {
                        try { LyncClient.GetAutomation().EndStartConversation(ar); }
                        catch { }
                    }, null);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Same path as the video button, but with audio.
        /// </summary>
        private void callButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                List<string> participants = new List<string>();
                participants.Add(c.Uri);

                LyncClient.GetAutomation().BeginStartConversation(AutomationModalities.Audio, participants, null, ar =>
                    {
                        try { LyncClient.GetAutomation().EndStartConversation(ar); }
                        catch { }
                    }, null);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Despite the name, this starts an instant-message conversation with the contact.
        /// </summary>
        private void emailButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                List<string> participants = new List<string>();
                participants.Add(c.Uri);

                LyncClient.GetAutomation().BeginStartConversation(AutomationModalities.InstantMessage, participants, null, ar =>
                    {
                        try { LyncClient.GetAutomation().EndStartConversation(ar); }
                        catch { }
                    }, null);
            }
            catch
            {
            }
        }

        private void txtEmail_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // Opens the shell's handler for mailto with the displayed address. Empty text
                // still opens it with a bare "mailto:".
                System.Diagnostics.Process.Start("mailto:" + txtEmail.Text);
            }
            catch
            {
            }
        }
        private void txtEmail_MouseEnter(object sender, MouseEventArgs e)
        {
            try
            {
                // The hand cursor marks the address as clickable. MouseLeave sets it back.
                this.Cursor = Cursors.Hand;
            }
            catch
            {
            }
        }

        private void txtEmail_MouseLeave(object sender, MouseEventArgs e)
        {
            try
            {
                // Null clears the local cursor, so the inherited cursor shows again.
                this.Cursor = null;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Dials the work phone endpoint, looked up again at click time, not the text shown in
        /// txtWork.
        /// </summary>
        private void txtWork_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                List<string> participants = new List<string>();

                ContactEndpoint ep = null;
                try
                {
                    // If several work phones exist, the last one is dialled. If none exists, ep
                    // stays null, ep.Uri throws, and the inner catch skips adding a participant.
                    foreach (ContactEndpoint endpoint in (List<object>)c.GetContactInformation(ContactInformationType.ContactEndpoints))
                    {
                        if (endpoint.Type == ContactEndpointType.WorkPhone)
                        {
                            ep = endpoint;
                        }
                    }
                    participants.Add(ep.Uri);

                }
                catch
                {
                }

                // If no work phone endpoint exists, participants stays empty when the
                // conversation is started.
                LyncClient.GetAutomation().BeginStartConversation(AutomationModalities.Audio, participants, null, ar =>
                    {
                        try { LyncClient.GetAutomation().EndStartConversation(ar); }
                        catch { }
                    }, null);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Same lookup as the work phone, for the last MobilePhone endpoint. With none, the
        /// conversation starts with no participants.
        /// </summary>
        private void txtMobile_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                List<string> participants = new List<string>();

                ContactEndpoint ep = null;
                try
                {
                    foreach (ContactEndpoint endpoint in (List<object>)c.GetContactInformation(ContactInformationType.ContactEndpoints))
                    {
                        if (endpoint.Type == ContactEndpointType.MobilePhone)
                        {
                            ep = endpoint;
                        }
                    }
                    participants.Add(ep.Uri);

                }
                catch
                {
                }

                LyncClient.GetAutomation().BeginStartConversation(AutomationModalities.Audio, participants, null, ar =>
                    {
                        try { LyncClient.GetAutomation().EndStartConversation(ar); }
                        catch { }
                    }, null);
            }
            catch
            {
            }
        }

        private void txtMeet_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // An empty string is passed as the meeting subject, leaving the scheduling window
                // to supply its own. The callback runs on an SDK thread, so it uses the client taken
                // here and swallows a failed or cancelled scheduling.
                LyncClient client = p_lyncClient;
                // c is passed as the invitee, so the meeting request opens with this contact
                // already added.
                client.Utilities.BeginScheduleMeeting(c, "", myar => { try { client.Utilities.EndScheduleMeeting(myar); } catch { } }, null);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Dials the contact's VoiceMail endpoint URI. This is why txtVM shows only fixed text and
        /// not a number.
        /// </summary>
        private void txtVM_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                List<string> participants = new List<string>();

                ContactEndpoint ep = null;
                try
                {
                    foreach (ContactEndpoint endpoint in (List<object>)c.GetContactInformation(ContactInformationType.ContactEndpoints))
                    {
                        if (endpoint.Type == ContactEndpointType.VoiceMail)
                        {
                            ep = endpoint;
                        }
                    }
                    participants.Add(ep.Uri);

                }
                catch
                {
                }

                LyncClient.GetAutomation().BeginStartConversation(AutomationModalities.Audio, participants, null, ar =>
                    {
                        try { LyncClient.GetAutomation().EndStartConversation(ar); }
                        catch { }
                    }, null);
            }
            catch
            {
            }
        }


        #region InternalMethods

        /// <summary>
        /// Public way to rebuild the card. It reruns the full Loaded sequence: clearing, client
        /// lookup, contact swap, a new subscription and the delayed refreshes.
        /// </summary>
        public void reloadStatus()
        {
            try
            {
                UserControl_Loaded(null, null);
            }
            catch
            {
            }
        }



        private void UserControl_RequestBringIntoView(object sender, RequestBringIntoViewEventArgs e)
        {
        }

        /// <summary>
        /// Setting DataContext to null and then back makes bindings that depend on it evaluate
        /// again, before the contact data is reloaded.
        /// </summary>
        private void UserControl_GotFocus(object sender, RoutedEventArgs e)
        {
            try
            {
                object dc = DataContext;
                DataContext = null;
                DataContext = dc;
                reloadStatus();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Changes the ToolBar's template parts after the template is applied. The null checks
        /// leave a template without these named parts unchanged, and a sender that is not a ToolBar
        /// throws into the catch.
        /// </summary>
        private void ToolBar_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                ToolBar toolBar = sender as ToolBar;
                var overflowGrid = toolBar.Template.FindName("OverflowGrid", toolBar) as FrameworkElement;
                if (overflowGrid != null)
                {
                    // Collapsing the overflow grid hides the toolbar's overflow toggle, so only
                    // the main panel shows.
                    overflowGrid.Visibility = Visibility.Collapsed;
                }

                var mainPanelBorder = toolBar.Template.FindName("MainPanelBorder", toolBar) as FrameworkElement;
                if (mainPanelBorder != null)
                {
                    // A default Thickness is zero on every side, so the main panel's border takes
                    // no extra room.
                    mainPanelBorder.Margin = new Thickness();
                }
            }
            catch
            {
            }

        }

        #endregion
    }
}
