/*
 * Shows one Lync contact as a card with the contact's name, personal note, activity, calendar
 * state, title and department. Its buttons start a video, audio or instant-message conversation
 * with the contact, or open a larger card in its own window. Loaded resolves the client, hands
 * client and URI to the embedded status control, looks up the contact, attaches the change handler
 * and subscribes to the fields it shows, then fills the text three times from a background task.
 * Each fill goes through c_ContactInformationChanged, which queues the reads on the UI dispatcher
 * and guards every field with its own try, so one missing value leaves the others in place.
 * Unloaded detaches the handler, and GotFocus and reloadStatus run the whole Loaded sequence
 * again.
 */
using Microsoft.Lync.Model;
using Microsoft.Lync.Model.Extensibility;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Threading.Tasks;
using System.Windows.Threading;
using System.Net.Mail;
using System.Security.Principal;
using System.Threading;
using System.Collections.Generic;

namespace Skype4bControls
{
    /// <summary>
    /// Interaction logic for ContactCard.xaml
    /// </summary>
    public partial class ContactCard : UserControl
    {
        
        /// <summary>
        /// Backs p_lyncClient. A host may set a client here; otherwise the null default makes
        /// Loaded ask for the running one.
        /// </summary>
        public static readonly DependencyProperty PlyncClient = DependencyProperty.Register(
            "p_lyncClient", typeof(LyncClient), typeof(ContactCard), new PropertyMetadata(default(LyncClient)));



        /// <summary>
        /// Backs lyncSource, the contact URI that Loaded looks up and also passes to the status
        /// control and to the larger card.
        /// </summary>
        public static readonly DependencyProperty PlyncSource = DependencyProperty.Register(
            "lyncSource", typeof (string), typeof (ContactCard),
            new PropertyMetadata(string.Empty));


        public static readonly DependencyProperty bColor = DependencyProperty.Register(
            "bColor", typeof(Brush), typeof(ContactCard),
            new PropertyMetadata(Brushes.DodgerBlue));
        /// <summary>
        /// Per-instance contact; the embedded status control holds its own copy.
        /// </summary>
        private Contact c;
        /// <summary>
        /// Held between loads so subscribe can end the previous subscription before creating the
        /// next.
        /// </summary>
        private ContactSubscription cs;
        /// <summary>
        /// Set in Loaded to the dispatcher of the thread that ran it; the change handler posts
        /// through this.Dispatcher instead.
        /// </summary>
        private Dispatcher dispatcher;

        public string lyncSource
        {
            get { return (string)GetValue(PlyncSource); }
            set { SetValue(PlyncSource, value); }
        }

        public Brush _bColor
        {
            get { return (Brush)GetValue(bColor); }
            set { SetValue(bColor, value); }
        }

        public LyncClient p_lyncClient
        {
            get { return (LyncClient) GetValue(PlyncClient); }
            set { SetValue(PlyncClient, value); }
        }
        /// <summary>
        /// Only builds the XAML tree; no client or contact work happens until Loaded.
        /// </summary>
        public ContactCard()
        {
            InitializeComponent();
        }
        
        /// <summary>
        /// Also runs with null arguments from reloadStatus, so it reads neither sender nor e. It
        /// can run many times per instance, which is why the handler and subscription are replaced
        /// rather than added.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
           
           
            this.Foreground = Brushes.Black;
       
            // Only these four fields are cleared; userName and userNote keep their old text until
            // the handler overwrites them.
            userCalendar.Text = "";
            userStatus.Text = "";
            userDept.Text = "";
            userTitle.Text = "";

            try
            {
                // A client set by the host is kept; GetClient is called only when none is set.
                if (p_lyncClient == null)
                {
                    p_lyncClient = LyncClient.GetClient();
                }

            }
            catch
            {
                // Retries the same call once; a second failure means no client runs, and loading
                // stops.
                try { p_lyncClient = LyncClient.GetClient(); } catch { return; }
                    
            }

            // Any failure from here on, such as an unknown URI, is swallowed, and the card keeps
            // the cleared fields.
            try
            {

                dispatcher = Dispatcher.CurrentDispatcher;
                // Hands on client and URI before the status control loads.
                myStatus.lyncClient = p_lyncClient;
                myStatus.lyncSource = lyncSource;
                // The handler comes off the previous contact first, so a reload adds no second one.
                if (c != null) { c.ContactInformationChanged -= c_ContactInformationChanged; }
                // If this throws, c still points to the previous contact and the rest of this
                // block is skipped.
                c = p_lyncClient.ContactManager.GetContactByUri(lyncSource);
                c.ContactInformationChanged += c_ContactInformationChanged;
                // Requests the fields the handler reads, so the client raises
                // ContactInformationChanged when they change.
                subscribe();
              
                // Fills the card at roughly 0, 500 and 1000 ms so that values reaching the client
                // shortly after subscribing appear without waiting for a change event. Each call
                // only queues work on the UI dispatcher, so the sleeps block a pool thread, not
                // the UI. Sender and args are null because the handler reads neither.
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
        /// The subscription in cs is left running; subscribe ends it on the next load.
        /// </summary>
        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            // Loaded attaches the handler again when the card comes back.
            if (c != null) { c.ContactInformationChanged -= c_ContactInformationChanged; }
        }

        /// <summary>
        /// Needs p_lyncClient and c already set by Loaded. Asks for fourteen information types at
        /// the low refresh rate; if any step throws, the error is swallowed and Loaded goes on with
        /// its three initial fills.
        /// </summary>
        private void subscribe()
        {
            try
            {
            // A reload replaces the subscription, so the previous one is ended first.
            if (cs != null) { cs.Unsubscribe(); }
            cs = p_lyncClient.ContactManager.CreateSubscription();
            cs.AddContact(c);
            List<ContactInformationType> forGetCI = new List<ContactInformationType>();
            forGetCI.Add(ContactInformationType.Availability);
            forGetCI.Add(ContactInformationType.ActivityId);
            forGetCI.Add(ContactInformationType.Department);
            forGetCI.Add(ContactInformationType.CurrentCalendarState);

            forGetCI.Add(ContactInformationType.Location);

            forGetCI.Add(ContactInformationType.DisplayName);

            forGetCI.Add(ContactInformationType.PrimaryEmailAddress);
            forGetCI.Add(ContactInformationType.Title);
            forGetCI.Add(ContactInformationType.EmailAddresses);
            forGetCI.Add(ContactInformationType.ContactEndpoints);
            forGetCI.Add(ContactInformationType.Company);

            forGetCI.Add(ContactInformationType.NextCalendarStateStartTime);
            forGetCI.Add(ContactInformationType.FirstName);
            forGetCI.Add(ContactInformationType.LastName);
            // Unlike the status control, no Photo or PersonalNote is requested; the note is still
            // read in the handler and may be empty until the client has it. The subscription is
            // kept in a field while the card lives.
            cs.Subscribe(ContactSubscriptionRefreshRate.Low, forGetCI);
            }

            catch
            {
                
            }

        }

        /// <summary>
        /// Called by the client on its own thread and by the task in Loaded. All reads are queued
        /// at Background priority on the UI dispatcher and read the field c when they run, so a
        /// reload that replaced c in between shows the new contact.
        /// </summary>
        void c_ContactInformationChanged(object sender, ContactInformationChangedEventArgs e)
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
                        userName.Text = (string)c.GetContactInformation(ContactInformationType.DisplayName);

                    }
                    catch
                    {

                    }
                    try
                    {
                        // In C# the | operator binds tighter than &&, so the first-name test
                        // guards both cases. An empty name, or one starting with "+", is replaced
                        // by "FirstName LastName" only when a first name exists; for example
                        // "+123" with first name F and last name L becomes "F L".
                        if (string.IsNullOrEmpty(userName.Text) | userName.Text.StartsWith("+") && !string.IsNullOrEmpty((string)c.GetContactInformation(ContactInformationType.FirstName)))
                        {
                            userName.Text = (string)c.GetContactInformation(ContactInformationType.FirstName) + " " +
                                            (string)c.GetContactInformation(ContactInformationType.LastName);
                        }
                    }
                    catch
                    {

                    }
                    
                    try
                    {
                        // The two trailing spaces turn a missing activity into "  ", which is why
                        // the next check trims before testing.
                        userStatus.Text = (string)c.GetContactInformation(ContactInformationType.ActivityId) + "  ";

                    }
                    catch
                    {

                    }

                    try
                    {
                        // Falls back to "Presence Unknown" when the activity was empty. If the
                        // read above threw, the text left by Loaded or by the last pass stays.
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
                        ContactCalendarState state = ContactCalendarState.Invalid;
                        // The start time is read first. If it is missing, the unboxing throws, the
                        // outer catch skips the block, and userCalendar keeps its earlier text
                        // instead of showing "No Calendar".
                        DateTime date = (DateTime)c.GetContactInformation(ContactInformationType.NextCalendarStateStartTime);
                        // Set only when the calendar state unboxes, so a missing state with a
                        // valid time falls to "No Calendar".
                        bool good = false;
                        try
                        {
                            state = (ContactCalendarState)c.GetContactInformation(ContactInformationType.CurrentCalendarState);
                            good = true;
                        }
                        catch
                        {
                            
                        }

                        if(good)
                        {

                            // Shows the state name, such as Busy, then "until" and the start time
                            // converted with ToLocalTime and formatted in the current culture.
                            userCalendar.Text = state.ToString() + " until " + date.ToLocalTime().ToString();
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
                        // A failed read keeps the previous title, which is empty after Loaded; the
                        // department below behaves the same way.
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



                }
                catch
                {

                }


            }), DispatcherPriority.Background);
        }

        

       


        /// <summary>
        /// Opens a new topmost window sized to a ContactCardBig for the same URI and client. The
        /// properties are set before the card joins a visual tree, and each click opens another
        /// window.
        /// </summary>
        private void conButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Window win = new Window();

                ContactCardBig card = new ContactCardBig();
                card.lyncSource = lyncSource;
                card.p_lyncClient = p_lyncClient;
                Grid grid = new Grid();

                grid.Children.Add(card);
                win.Content = grid;
                win.Topmost = true;
                win.SizeToContent = SizeToContent.WidthAndHeight;
                win.Show();

            }
            catch
            {

            }
        }

        /// <summary>
        /// Starts a video conversation with c through the automation API. Failures in the begin
        /// call and in the callback are both swallowed, including a null c before Loaded found a
        /// contact.
        /// </summary>
        private void videoButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                List<string> participants = new List<string>();
                participants.Add(c.Uri);
                // Automation is fetched again inside the callback instead of being kept in a
                // variable.
                LyncClient.GetAutomation().BeginStartConversation(AutomationModalities.Video, participants, null, ar => {
                    try
                    {
                        LyncClient.GetAutomation().EndStartConversation(ar);
                    }
                    catch
                    {

                    }
                }, null);
            }

            catch
            {
                
            }
        }


        /// <summary>
        /// Same pattern as the video button, with the Audio modality.
        /// </summary>
        private void callButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                List<string> participants = new List<string>();
                participants.Add(c.Uri);
                LyncClient.GetAutomation().BeginStartConversation(AutomationModalities.Audio, participants, null, ar => {
                    try
                    {
                        LyncClient.GetAutomation().EndStartConversation(ar);
                    }
                    catch
                    {
                        
                    }
                }, null);
            }
            catch
            {
                
            }
        }

        /// <summary>
        /// Starts an instant-message conversation with c, in the same pattern as the video button.
        /// </summary>
        private void emailButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                List<string> participants = new List<string>();
                participants.Add(c.Uri);
                LyncClient.GetAutomation().BeginStartConversation(AutomationModalities.InstantMessage, participants, null, ar => {
                    try
                    {
                        LyncClient.GetAutomation().EndStartConversation(ar);
                    }
                    catch
                    {
                        
                    }
                }, null);
            }

            catch
            {
                
            }
        }

        /// <summary>
        /// Public entry for host code; failures inside are already swallowed by Loaded.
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
        /// Setting DataContext to null and back makes bindings that use the inherited DataContext
        /// evaluate again. The card then reloads, so each focus gets a full lookup and
        /// resubscription.
        /// </summary>
        private void UserControl_GotFocus(object sender, RoutedEventArgs e)
        {
            try
            {
                object context = this.DataContext;
                this.DataContext = null;
                this.DataContext = context;
                reloadStatus();
            }
            catch
            {
                
            }
        }

     

        /// <summary>
        /// Hides the toolbar template's overflow part and removes the margin of its main panel
        /// border. Parts are found by template name, and any that are missing are skipped.
        /// </summary>
        private void ToolBar_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                ToolBar toolBar = sender as ToolBar;
                var overflowGrid = toolBar.Template.FindName("OverflowGrid", toolBar) as FrameworkElement;
                if (overflowGrid != null)
                {
                    overflowGrid.Visibility = Visibility.Collapsed;
                }
                var mainPanelBorder = toolBar.Template.FindName("MainPanelBorder", toolBar) as FrameworkElement;
                if (mainPanelBorder != null)
                {
                    mainPanelBorder.Margin = new Thickness();
                }
            }


            catch
            {

            }
        }

    }
}
