/*
 * Shows a small, always-on-top, semi-transparent drop box centred on the pointer and prints a
 * description of whatever is dropped on it to standard output, while diagnostics go to standard
 * error. Constructor arguments choose the listing mode and the folder that receives generated
 * files. A drop clears label1.AllowDrop, which every exit handler checks, and then dispatches by
 * data format: plain file paths go straight to addDropFile; Outlook drags go through
 * ComOutlookDrop, which uses COM automation to save the selected items or attachments into that
 * folder; and metafile drops are saved as PNG. The application exits once the drop is handled, or
 * earlier when the box is clicked, dragged out of, or left by the pointer for the timer interval.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

namespace ZalteNo {
    public partial class frmDnD : Form
    {
        /// <summary>
        /// Listing modes, named case-insensitively by an argument: both lists files and folders
        /// without opening folders, file skips folders, dir skips files, and tree replaces each
        /// folder by its contents, recursively.
        /// </summary>
        private enum SDND { both, dir, file, tree }
        /// <summary>
        /// Dropped items are listed by this mode, both unless an argument names another.
        /// </summary>
        private SDND _dnd = SDND.both;

        /// <summary>
        /// All diagnostics go to standard error so that standard output carries only the item
        /// listing.
        /// </summary>
        public static void err(string s)
        {
            Console.Error.WriteLine(s);
        }

        /// <summary>
        /// Writes the full exception text, including type, message and stack trace.
        /// </summary>
        public static void err(Exception ex)
        {
            err(ex.ToString());
        }

        /// <summary>
        /// Local-time stamp used as the base of every generated file name.
        /// </summary>
        public static string stamp()
        {
            return stamp(DateTime.Now);
        }

        /// <summary>
        /// Produces 18 digits running from the four-digit year down to ten-thousandths of a second,
        /// so generated names sort by creation time.
        /// </summary>
        public static string stamp(DateTime dt)
        {
            return dt.ToString("yyyyMMddHHmmssffff");
        }

        /// <summary>
        /// Target folder for files created by getDropPath (the PNG and the saved mail items and
        /// attachments); it defaults to the user's temporary folder.
        /// </summary>
        private string _dir = Path.GetTempPath();

        /// <summary>
        /// Each argument is first tried as a listing mode; if it is not one, it is taken as the
        /// target folder when that directory exists, and otherwise ignored. Later arguments
        /// override earlier ones. Enum.Parse also accepts a numeric string such as "2" as a mode
        /// value, so such an argument is never tried as a folder.
        /// </summary>
        public frmDnD(string[] args)
        {
            foreach (string arg in args)
            {
                try
                {
                    _dnd = (SDND)Enum.Parse(typeof(SDND), arg.ToLower(), true);
                }
                catch (System.Exception)
                {
                    if (Directory.Exists(arg))
                    {
                        _dir = arg;
                    }
                }
            }
            // The argument loop touches only fields, so it can safely run before the controls are
            // created.
            InitializeComponent();
        }

        /// <summary>
        /// Once the form is visible, it is moved so that its centre lies under the pointer.
        /// </summary>
        private void frmDnD_Shown(object sender, EventArgs e)
        {
            // With a form width of 130, the left edge lands 65 pixels left of the pointer; the
            // height is handled the same way.
            this.Location = new Point(Cursor.Position.X - this.Width / 2, Cursor.Position.Y - this.Height / 2);
        }

        /// <summary>
        /// Clicking closes the box only while it is idle; during a drop, AllowDrop is false and the
        /// click is ignored.
        /// </summary>
        private void label1_MouseClick(object sender, MouseEventArgs e)
        {
            if (label1.AllowDrop)
            {
                Application.Exit();
            }
        }

        /// <summary>
        /// Leaving the label starts the two-second countdown set in the designer; the Tick handler
        /// then exits unless the pointer has come back.
        /// </summary>
        private void label1_MouseLeave(object sender, EventArgs e)
        {
            timer1.Start();
        }

        private void timer1_Tick(object sender, EventArgs e)
        {
            // The pointer stayed away for the interval: exits only while no drop is being processed.
            if (label1.AllowDrop)
            {
                Application.Exit();
            }
        }

        /// <summary>
        /// Re-entering cancels the pending exit, so a later leave starts a fresh full interval.
        /// </summary>
        private void label1_MouseEnter(object sender, EventArgs e)
        {
            timer1.Stop();
        }

        private void label1_DragEnter(object sender, DragEventArgs e)
        {
            // A drag that arrives after the pointer left would otherwise let the countdown close
            // the form under the drag.
            timer1.Stop();
            // Only copy is accepted: the items are read, never moved, so the source keeps them.
            e.Effect = DragDropEffects.Copy;
            // The tooltip prompt is switched on once something is being dragged over the label.
            toolTip1.Active = true;
        }

        /// <summary>
        /// The drop is processed synchronously on the UI thread. Formats are tested in a fixed
        /// order (file paths, then Outlook's private format, then enhanced metafile), so data
        /// offering several of them is handled by the first match only.
        /// </summary>
        private void label1_DragDrop(object sender, DragEventArgs e)
        {
            // This also serves as a busy flag: the click, DragLeave and timer handlers all exit
            // only while it is true, and no second drop is accepted.
            label1.AllowDrop = false;
            // The maximum starts at zero, and each branch raises it by the number of entries it
            // will step through.
            progressBar1.Maximum = 0;
            progressBar1.Step = 1;
            progressBar1.Value = 0;
            progressBar1.Visible = true;
            // Diagnostic dump of every format the drag source offers, with its availability and
            // its data's ToString text.
            foreach (string format in e.Data.GetFormats())
            {
                Console.Error.WriteLine("Format: " + format + " " + e.Data.GetDataPresent(format) + "\n" + e.Data.GetData(format));
            }
            {
                if (e.Data.GetDataPresent(DataFormats.FileDrop))
                {
                    // The maximum is the number of top-level paths; tree mode adds each folder's
                    // entries as they are found.
                    string[] files = (string[])e.Data.GetData(DataFormats.FileDrop);
                    progressBar1.Maximum = files.Length;
                    foreach (string path in files)
                    {
                        addDropFile(path);
                    }
                }
                else if (e.Data.GetDataPresent("RenPrivateItem")) // Outlook
                {
                    // Mail items and attachments dragged from Outlook carry this private format
                    // instead of real file paths.
                    ComOutlookDrop(e);
                }
                else if (e.Data.GetDataPresent(DataFormats.EnhancedMetafile))
                {
                    // The presence check is for a metafile, but a bitmap is requested with
                    // auto-conversion allowed; if no conversion is available, the result is null
                    // and nothing is saved or printed.
                    Image img = (Image)e.Data.GetData(DataFormats.Bitmap, true);
                    if (img != null)
                    {
                        // The image gets a fresh time-stamped name in the target folder, then is
                        // listed like a dropped file.
                        string path = getDropPath(".png");
                        img.Save(path, ImageFormat.Png);
                        addDropFile(path);
                    }
                }
                // The program exits after the drop in every branch, including drops that matched
                // no format.
                Application.Exit();
            }
        }

        /// <summary>
        /// Dragging back out of the label while idle exits at once, with no countdown.
        /// </summary>
        private void label1_DragLeave(object sender, EventArgs e)
        {
            if (label1.AllowDrop)
            {
                Application.Exit();
            }
        }

        /// <summary>
        /// Prints one record per accepted path. props adds extra key/value lines after the standard
        /// ones, and mtype is the type line, replaced with "folder" for directories. Tree mode
        /// calls this recursively for each folder entry.
        /// </summary>
        private void addDropFile(string path, IDictionary<string, string> props = null, string mtype = "file")
        {
            // The counter steps before any filtering, so skipped entries still advance the bar.
            // For example, a tree-mode drop of one folder holding two files and one subfolder
            // shows 1 / 1, then 1 / 4 after the maximum grows, then 2 / 4 and so on.
            progressBar1.PerformStep();
            label1.Text = progressBar1.Value + " / " + progressBar1.Maximum;
            // A repaint is forced because the loop runs on the UI thread without pumping messages,
            // so the label would not otherwise update until the drop ends.
            label1.Refresh();
            bool folder = false;
            if (Directory.Exists(path))
            {
                if (_dnd == SDND.file)
                {
                    return;
                }
                else if (_dnd == SDND.tree)
                {
                    // Only the folder's direct files and subfolders are read here. Each subfolder
                    // comes back through this method and, in tree mode, is expanded in turn; the
                    // folder itself is never printed. Files are listed before subfolders.
                    string[] files = Directory.GetFiles(path);
                    progressBar1.Maximum += files.Length;
                    foreach (string filePath in files)
                    {
                        addDropFile(filePath);
                    }
                    string[] dirs = Directory.GetDirectories(path);
                    progressBar1.Maximum += dirs.Length;
                    foreach (string folderPath in dirs)
                    {
                        addDropFile(folderPath);
                    }
                    return;
                }
                // In both and dir modes, the folder is printed as a single entry and its contents
                // are not read.
                mtype = "folder";
                folder = true;
            }
            else if (_dnd == SDND.dir || !File.Exists(path))
            {
                // Files are skipped in dir mode, and so is any path that is neither an existing
                // folder nor an existing file.
                return;
            }
            // A record is the path, name and type lines, then extension, size and open command for
            // files, then the props lines, and finally a blank separator line.
            Console.WriteLine("path: " + path);
            Console.WriteLine("name: " + Path.GetFileName(path));
            Console.WriteLine("type: " + mtype);
            if (!folder)
            {
                // The extension is printed lower-case without its dot: "Report.PDF" gives "pdf",
                // and a name with no extension gives an empty value.
                string ext = Path.GetExtension(path).ToLower();
                Console.WriteLine("ext: " + (ext.StartsWith(".") ? ext.Substring(1) : ext));
                Console.WriteLine("size: " + new FileInfo(path).Length);

                // This is the registry's "open" verb command for the extension; the line is
                // omitted when no command is found.
                string command = getWindowsCommandForExtension(ext, "open");
                if (command != null)
                {
                    Console.WriteLine("command: " + command);
                }
            }
            // Each value is round-tripped through ASCII, so non-ASCII characters print as '?'.
            // Null values, and values that become empty, print nothing. Outlook items arrive in a
            // SortedDictionary, so their keys print in sorted order.
            if (props != null)
            {
                foreach (var item in props)
                {
                    if (item.Value != null)
                    {
                        string value = Encoding.ASCII.GetString(Encoding.ASCII.GetBytes(item.Value));
                        if (value != string.Empty)
                        {
                            Console.WriteLine(item.Key + ": " + value);
                        }
                    }
                }
            }
            Console.WriteLine("");
        }

        /// <summary>
        /// Only the extension of the argument is kept: "report.pdf" becomes "&lt;stamp&gt;.pdf",
        /// and the default empty argument gives a name with no extension. The loop retries until
        /// the name is unused, with the stamp changing as time passes.
        /// </summary>
        private string getDropPath(string file = "")
        {

            string ret;
            string ext = Path.GetExtension(file);
            do
            {
                ret = Path.Combine(_dir, stamp() + ext);
            } while (File.Exists(ret));
            return ret;
        }

        /// <summary>
        /// Follows the usual HKEY_CLASSES_ROOT chain: the extension's default value names a class;
        /// if that class has a CurVer subkey, its default value names the class used instead. The
        /// verb's shell\&lt;verb&gt;\command default value is then returned. For example, ".txt"
        /// leads to class X, then to X\shell\open\command. The extension is accepted with or
        /// without its dot, and null is returned as soon as any step finds nothing.
        /// </summary>
        private static string getWindowsCommandForExtension(string extension, string command)
        {
            string regkey = null;
            string regser = null;
            string regcmd = null;
            string ret = null;
            if (extension.StartsWith("."))
            {
                regkey = readRegistryString("HKEY_CLASSES_ROOT", extension, "");
            }
            else
            {
                regkey = readRegistryString("HKEY_CLASSES_ROOT", "." + extension, "");
            }
            if (regkey != null)
            {
                regser = readRegistryString("HKEY_CLASSES_ROOT", regkey + "\\CurVer\\", "");
                if (regser == null)
                {
                    regcmd = readRegistryString("HKEY_CLASSES_ROOT", regkey + "\\shell\\" + command + "\\command", "");
                }
                else
                {
                    regcmd = readRegistryString("HKEY_CLASSES_ROOT", regser + "\\shell\\" + command + "\\command", "");
                }
                if (regcmd != null)
                {
                    ret = regcmd;
                }
            }
            return ret;
        }

        /// <summary>
        /// An empty key reads the key's default value. When the key or value is missing, GetValue
        /// yields null, the ToString call throws, and the exception is printed to standard error;
        /// either way, the method returns null.
        /// </summary>
        private static string readRegistryString(string hkey, string section, string key)
        {
            string ret = null;
            try
            {
                ret = Microsoft.Win32.Registry.GetValue(hkey + "\\" + section, key, null).ToString();
                if (ret == null)
                {
                    string skey = key;
                    if (skey == "")
                    {
                        skey = "(Default)";
                    }
                    throw new Exception("doc.LocalPrint.readRegistryString(" + hkey + ", " + section + ", " + skey + ") " + ret);
                }
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e.ToString());
                ret = null;
            }
            return ret;
        }

        /// <summary>
        /// Late-bound method call through reflection, which for COM objects goes through IDispatch.
        /// A failure is logged and returns null, so null means either a failed call or a null
        /// result.
        /// </summary>
        public static object ComCall(object target, string name, object[] args = null)
        {
            object ret = null;
            try
            {
                ret = target.GetType().InvokeMember(name, BindingFlags.InvokeMethod, null, target, args);
            }
            catch (Exception e)
            {
                err(e);
                ret = null;
            }
            return ret;
        }

        /// <summary>
        /// Late-bound property read that returns null on any failure and logs only when asked. The
        /// item classes below read many property names that a given item type may lack, so failures
        /// are expected and stay silent.
        /// </summary>
        public static object ComProp(object target, string name, bool bErr = false)
        {
            object ret = null;
            try
            {
                ret = target.GetType().InvokeMember(name, BindingFlags.GetProperty, null, target, null);
            }
            catch (Exception)
            {
                if (bErr)
                {
                    err("ComProp: " + name);
                }
                ret = null;
            }
            return ret;
        }

        /// <summary>
        /// Reads one Outlook item's properties by name into a sorted map of non-empty text values.
        /// The item type comes from MessageClass and decides which groups of names are read.
        /// </summary>
        class ComOutlookItem
        {
            /// <summary>
            /// _Unhandled is -1, so the named types number from 0 upward in the order listed.
            /// </summary>
            public enum olType { _Unhandled = -1, Appointment, Contact, Journal, Mail, Meeting, Note, Post, Task };
            public object item;
            public olType type = olType._Unhandled;
            /// <summary>
            /// Sorted by key, so addDropFile prints the properties in key order.
            /// </summary>
            public SortedDictionary<string, string> props = new SortedDictionary<string, string>();
            public ComOutlookItem(object itm)
            {
                item = itm;
                // These names are read for every item type.
                addProp("AutoResolvedWinner");
                addProp("Categories");
                addProp("Class");
                addProp("CreationTime");
                addProp("DownloadState");
                addProp("EntryID");
                addProp("IsConflict");
                addProp("LastModificationTime");
                // The match is exact: "IPM.Note" becomes Mail, but any longer class string falls
                // to _Unhandled. Such an item still gets the common properties, and the type
                // switch below then logs "Unhandled item type".
                switch (addProp("MessageClass"))
                {
                    case "IPM.Activity":
                        type = olType.Journal;
                        break;
                    case "IPM.Appointment":
                        type = olType.Appointment;
                        break;
                    case "IPM.Contact":
                        type = olType.Contact;
                        break;
                    case "IPM.Note":
                        type = olType.Mail;
                        break;
                    case "IPM.Post":
                        type = olType.Post;
                        break;
                    case "IPM.StickyNote":
                        type = olType.Note;
                        break;
                    case "IPM.Schedule.Meeting.Request":
                        type = olType.Meeting;
                        break;
                    case "IPM.Task":
                        type = olType.Task;
                        break;
                    default:
                        type = olType._Unhandled;
                        break;
                }
                addProp("MessageClass");
                addProp("Saved");
                addProp("Size");
                addProp("Subject");

                // Never showing Note attachments.
                if (type != olType.Note)
                {
                    // The remaining common properties and the attachment list are read for every
                    // type except Note.
                    addProp("BillingInformation");
                    addProp("Companies");
                    addProp("ConversationID");
                    addProp("ConversationIndex");
                    addProp("ConversationTopic");
                    addProp("Importance");
                    addProp("Mileage");
                    addProp("NoAging");
                    addProp("OutlookInternalVersion");
                    addProp("OutlookVersion");
                    addProp("Sensitivity");
                    addProp("UnRead");
                    addPropsAttachments();
                }


                // Type-specific names. The reminder and task helpers check the type again and skip
                // the types they do not cover.
                switch (type)
                {
                    case olType.Appointment:
                        addProp("AllDayEvent");
                        addProp("BusyStatus");
                        addProp("Duration");
                        addProp("End");
                        addProp("EndInEndTimeZone");
                        addProp("EndUTC");
                        addProp("ForceUpdateToAllAttendees");
                        addProp("GlobalAppointmentID");
                        addProp("InternetCodepage");
                        addProp("IsRecurring");
                        addProp("Links");
                        addProp("Location");
                        addProp("MeetingStatus");
                        addProp("MeetingWorkspaceURL");
                        addProp("OptionalAttendees");
                        addProp("Organizer");
                        addProp("RecurrenceState");
                        addPropsReminder();
                        addProp("ReplyTime");
                        addProp("RequiredAttendees");
                        addProp("Resources");
                        addProp("ResponseRequested");
                        addProp("ResponseStatus");
                        addProp("SendUsingAccount");
                        addProp("Start");
                        addProp("StartInStartTimeZone");
                        addProp("StartUTC");
                        break;
                    case olType.Contact:
                        addProp("Account");
                        addProp("AssistantName");
                        addProp("AssistantTelephoneNumber");
                        addProp("Birthday");
                        addPropsAddress("Business");
                        addProp("BusinessCardType");
                        addProp("BusinessHomePage");
                        addProp("CallbackTelephoneNumber");
                        addProp("CarTelephoneNumber");
                        addProp("Children");
                        addProp("CompanyAndFullName");
                        addProp("CompanyLastFirstNoSpace");
                        addProp("CompanyLastFirstSpaceOnly");
                        addProp("CompanyMainTelephoneNumber");
                        addProp("CompanyName");
                        addProp("ComputerNetworkName");
                        addProp("CustomerID");
                        addProp("Department");
                        addProp("Email1Address");
                        addProp("Email1AddressType");
                        addProp("Email1DisplayName");
                        addProp("Email2Address");
                        addProp("Email2AddressType");
                        addProp("Email2DisplayName");
                        addProp("Email3Address");
                        addProp("Email3AddressType");
                        addProp("Email3DisplayName");
                        addProp("FTPSite");
                        addProp("FileAs");
                        addProp("FirstName");
                        addProp("FullName");
                        addProp("FullNameAndCompany");
                        addProp("Gender");
                        addProp("GovernmentIDNumber");
                        addProp("HasPicture");
                        addProp("Hobby");
                        addPropsAddress("Home");
                        addProp("IMAddress");
                        addProp("ISDNNumber");
                        addProp("Initials");
                        addProp("InternetFreeBusyAddress");
                        addProp("IsMarkedAsTask");
                        addProp("JobTitle");
                        addProp("Journal");
                        addProp("Language");
                        addProp("LastFirstAndSuffix");
                        addProp("LastFirstNoSpace");
                        addProp("LastFirstNoSpaceAndSuffix");
                        addProp("LastFirstNoSpaceCompany");
                        addProp("LastFirstSpaceOnly");
                        addProp("LastFirstSpaceOnlyCompany");
                        addProp("LastName");
                        addProp("LastNameAndFirstName");
                        addPropsAddress("Mailing");
                        addProp("ManagerName");
                        addProp("MiddleName");
                        addProp("MobileTelephoneNumber");
                        addProp("NetMeetingAlias");
                        addProp("NetMeetingServer");
                        addProp("NickName");
                        addProp("OfficeLocation");
                        addProp("OrganizationalIDNumber");
                        addPropsAddress("Other");
                        addProp("PagerNumber");
                        addProp("PersonalHomePage");
                        addProp("PrimaryTelephoneNumber");
                        addProp("Profession");
                        addProp("RadioTelephoneNumber");
                        addProp("ReferredBy");
                        addPropsReminder();
                        addProp("SelectedMailingAddress");
                        addProp("Spouse");
                        addProp("Suffix");
                        addProp("TTYTDDTelephoneNumber");
                        addPropsTask();
                        addProp("TelexNumber");
                        addProp("Title");
                        addProp("User1");
                        addProp("User2");
                        addProp("User3");
                        addProp("User4");
                        addProp("WebPage");
                        addProp("YomiCompanyName");
                        addProp("YomiFirstName");
                        addProp("YomiLastName");
                        break;
                    case olType.Journal:
                        addProp("ContactNames");
                        addProp("DocPosted");
                        addProp("DocPrinted");
                        addProp("DocRouted");
                        addProp("DocSaved");
                        addProp("Duration");
                        addProp("End");
                        // Journal recipients are recorded as the fixed text "(obj)" instead of
                        // being read. No earlier step adds this key for journal items, so Add
                        // cannot hit a duplicate here.
                        props.Add("Recipients", "(obj)");
                        addProp("Start");
                        addProp("Type");
                        break;
                    case olType.Mail:
                        addProp("AlternateRecipientAllowed");
                        addProp("AutoForwarded");
                        addProp("BCC");
                        addProp("BodyFormat");
                        addProp("CC");
                        addProp("DeferredDeliveryTime");
                        addProp("DeleteAfterSubmit");
                        addProp("ExpiryTime");
                        addProp("FlagRequest");
                        addProp("InternetCodepage");
                        addProp("IsMarkedAsTask");
                        addProp("OriginatorDeliveryReportRequeste");
                        addProp("Permission");
                        addProp("PermissionService");
                        addProp("ReadReceiptRequested");
                        addProp("ReceivedByName");
                        addProp("ReceivedOnBehalfOfName");
                        addProp("ReceivedTime");
                        addProp("RecipientReassignmentProhibited");
                        addPropsReminder();
                        addProp("RemoteStatus");
                        addProp("ReplyRecipientNames");
                        addProp("RetentionExpirationDate");
                        addProp("RetentionPolicyName");
                        addProp("SendUsingAccount");
                        addProp("SenderEmailAddress");
                        addProp("SenderEmailType");
                        addProp("SenderName");
                        addProp("Sent");
                        addProp("SentOn");
                        addProp("SentOnBehalfOfName");
                        addProp("Submitted");
                        addPropsTask();
                        addProp("To");
                        addProp("VotingOptions");
                        addProp("VotingResponse");
                        break;
                    case olType.Meeting:
                        addProp("AutoForwarded");
                        addProp("DeferredDeliveryTime");
                        addProp("DeleteAfterSubmit");
                        addProp("ExpiryTime");
                        addProp("IsLatestVersion");
                        addProp("Links");
                        addProp("MeetingWorkspaceURL");
                        addProp("OriginatorDeliveryReportRequeste");
                        addProp("ReceivedTime");
                        addProp("Recipients");
                        addPropsReminder();
                        addProp("ReplyRecipients");
                        addProp("RetentionExpirationDate");
                        addProp("RetentionPolicyName");
                        addProp("SaveSentMessageFolder");
                        addProp("SendUsingAccount");
                        addProp("SenderEmailAddress");
                        addProp("SenderEmailType");
                        addProp("SenderName");
                        addProp("Sent");
                        addProp("SentOn");
                        addProp("Submitted");
                        break;
                    case olType.Note:
                        addProp("Height");
                        addProp("Left");
                        addProp("Top");
                        addProp("Width");
                        break;
                    case olType.Post:
                        addProp("BodyFormat");
                        addProp("ExpiryTime");
                        addProp("InternetCodepage");
                        addProp("IsMarkedAsTask");
                        addProp("ReceivedTime");
                        addPropsReminder();
                        addProp("SenderEmailAddress");
                        addProp("SenderEmailType");
                        addProp("SenderName");
                        addProp("SentOn");
                        addPropsTask();
                        break;
                    case olType.Task:
                        addProp("ActualWork");
                        addProp("CardData");
                        addProp("Complete");
                        addProp("ContactNames");
                        addProp("DateCompleted");
                        addProp("DelegationState");
                        addProp("Delegator");
                        addProp("DueDate");
                        addProp("InternetCodepage");
                        addProp("IsRecurring");
                        addProp("Ordinal");
                        addProp("Owner");
                        addProp("Ownership");
                        addProp("PercentComplete");
                        addPropsReminder();
                        addProp("ResponseState");
                        addProp("Role");
                        addProp("SchedulePlusPriority");
                        addProp("SendUsingAccount");
                        addProp("StartDate");
                        addProp("Status");
                        addProp("StatusOnCompletionRecipients");
                        addProp("StatusUpdateRecipients");
                        addPropsTask();
                        addProp("TotalWork");
                        break;
                    default:
                        err("Unhandled item type");
                        break;
                }
            }

            /// <summary>
            /// Reads property name from obj (the item by default) and stores it under name2 when
            /// that is given. The text is returned even when it is not stored, and empty text is
            /// returned when the read fails; the constructor's MessageClass switch and the
            /// attachment count rely on this return value.
            /// </summary>
            private string addProp(string name, object obj = null, string name2 = null)
            {
                if (obj == null)
                {
                    obj = item;
                }
                object val = ComProp(obj, name);
                if (val != null)
                {
                    if (name2 != null)
                    {
                        name = name2;
                    }
                    string s = val.ToString();
                    // A value whose text equals this fixed string is treated as empty, so it is
                    // not stored.
                    if (s == "1-1-4501 00:00:00")
                    {
                        s = "";
                    }
                    // The first value stored for a key wins; repeated names, such as the second
                    // MessageClass read, leave the map unchanged instead of throwing.
                    if (!props.ContainsKey(name) && s != string.Empty)
                    {
                        props.Add(name, s);
                    }
                    return s;
                }
                return string.Empty;
            }

            /// <summary>
            /// Expands a prefix: "Business" reads BusinessAddress, BusinessAddressCity and so on
            /// through BusinessAddressStreet, then Business2TelephoneNumber, BusinessFaxNumber and
            /// BusinessTelephoneNumber. The Mailing prefix gets only the address fields.
            /// </summary>
            private void addPropsAddress(string name)
            {
                addProp(name + "Address");
                addProp(name + "AddressCity");
                addProp(name + "AddressCountry");
                addProp(name + "AddressPostalCode");
                addProp(name + "AddressPostOfficeBox");
                addProp(name + "AddressState");
                addProp(name + "AddressStreet");
                if (name != "Mailing")
                {
                    addProp(name + "2TelephoneNumber");
                    addProp(name + "FaxNumber");
                    addProp(name + "TelephoneNumber");
                }
            }

            /// <summary>
            /// Records the collection's Count as AttachmentCount and each attachment's FileName as
            /// Attachment1Name, Attachment2Name and so on. The counter is incremented before use,
            /// so numbering starts at 1.
            /// </summary>
            private void addPropsAttachments()
            {
                if (type == olType.Note) // Never shown for Notes ...
                {
                    return;
                }
                IEnumerable ia = (IEnumerable)ComProp(item, "Attachments");
                if (ia != null)
                {
                    int count = Convert.ToInt32(addProp("Count", ia, "AttachmentCount"));
                    int i = 0;
                    IEnumerator e = ia.GetEnumerator();
                    while (e.MoveNext())
                    {
                        try
                        {
                            string n = "Attachment" + ++i;
                            addProp("FileName", e.Current, n + "Name");
                        }
                        catch (System.Exception ex)
                        {
                            err(ex);
                        }
                        finally
                        {
                            // Each attachment COM object is released as soon as it has been read,
                            // even when reading it threw; the collection is released after the
                            // loop.
                            Marshal.ReleaseComObject(e.Current);
                        }
                    }
                    Marshal.ReleaseComObject(ia);
                }
            }

            /// <summary>
            /// Reminder properties apply to five types only. Meetings read only ReminderSet and
            /// ReminderTime, and appointments read every reminder name except ReminderTime.
            /// </summary>
            private void addPropsReminder()
            {
                switch (type)
                {
                    case olType.Appointment:
                    case olType.Contact:
                    case olType.Mail:
                    case olType.Meeting:
                    case olType.Task:
                        break;
                    case olType.Journal:
                    case olType.Note:
                    case olType.Post:
                    default:
                        return;
                }
                addProp("ReminderSet");
                if (type != olType.Meeting)
                {
                    addProp("ReminderOverrideDefault");
                    addProp("ReminderPlaySound");
                    addProp("ReminderSoundFile");
                }
                if (type != olType.Appointment)
                {
                    addProp("ReminderTime");
                }
            }

            private void addPropsTask()
            {
                switch (type)
                {
                    case olType.Contact:
                    case olType.Mail:
                    case olType.Post:
                    case olType.Task:
                        break;
                    case olType.Journal:
                    case olType.Meeting:
                    case olType.Note:
                    default:
                        return;
                }
                if (type == olType.Task)
                {
                    addProp("TeamTask");
                }
                else
                {
                    addProp("TaskCompletedDate");
                    addProp("TaskDueDate");
                    addProp("TaskStartDate");
                    addProp("TaskSubject");
                }
                addProp("ToDoTaskOrdinal");
            }
        }
        // https://msdn.microsoft.com/en-us/library/ff866291(v=exchg.80).aspx?f=255&MSPPError=-2147217396
        // https://msdn.microsoft.com/en-us/library/microsoft.office.interop.outlook._mailitem_members.aspx
        private object ComOutlook()
        {
            // Attaches to an already running Outlook through the running-object table; when none
            // is running, the error is logged and null is returned.
            object ret = null;
            try
            {
                ret = Marshal.GetActiveObject("Outlook.Application");
            }
            catch (System.Exception e)
            {
                err(e);
            }
            return ret;
        }

        /// <summary>
        /// Works in one of two modes. When the drag carries a source-folder or messages format,
        /// whole items are saved as .msg files, and the drag's text table supplies extra
        /// properties. When it carries only a file group descriptor, just the attachments whose
        /// names appear in that descriptor are saved. In both modes the objects processed come from
        /// the active explorer's current selection; the drag data supplies only the table or the
        /// names. When neither format is present, whole items are saved without table properties.
        /// </summary>
        private void ComOutlookDrop(DragEventArgs e)
        {
            if (!e.Data.GetDataPresent("RenPrivateItem"))
            {
                return;
            }
            ArrayList attachmentList = null;
            IList<IDictionary<string, string>> outlookList = null;
            if (e.Data.GetDataPresent("RenPrivateSourceFolder") || e.Data.GetDataPresent("RenPrivateLatestMessages")
                || e.Data.GetDataPresent("RenPrivateMessages"))
            {
                outlookList = ComOutlookDropText(e);
            }
            else if (e.Data.GetDataPresent("FileGroupDescriptor"))
            {
                attachmentList = ComOutlookDropFiles(e);
            }
            object outlook = ComOutlook();
            if (outlook == null)
            {
                // Without a running Outlook, nothing is printed, and DragDrop then exits.
                return;
            }
            try
            {
                object explorer = ComCall(outlook, "ActiveExplorer"); // Application.ActiveExplorer
                object sel = ComProp(explorer, "Selection");
                // One step per selected item; attachment mode adds each item's attachment count as
                // it goes.
                progressBar1.Maximum = (int)ComProp(sel, "Count");
                IEnumerator e1 = (IEnumerator)ComCall(sel, "GetEnumerator"); // OlItemType, e.g. 43: NoteItem, 46: MailItem
                int outlookIndex = 0;
                while (e1.MoveNext())
                {
                    object item = null;
                    IEnumerable atts = null;
                    try
                    {
                        item = e1.Current;
                        ComOutlookItem comp = new ComOutlookItem(item);
                        // Whole-item mode. Table rows are matched to selected items by position,
                        // so row n supplies properties for the nth item. Keys already read through
                        // COM keep their COM values.
                        if (attachmentList == null)
                        {
                            string path = getDropPath(".msg");
                            ComCall(item, "SaveAs", new object[] { path, 3 });
                            if (outlookList != null && outlookList.Count > outlookIndex)
                            {
                                foreach (var key in outlookList[outlookIndex])
                                {
                                    if (!comp.props.ContainsKey(key.Key))
                                    {
                                        comp.props.Add(key.Key, key.Value);
                                    }
                                }
                                outlookIndex++;
                            }
                            // The type line reads "OutlookMsgItem" for mail and "Outlook" plus the
                            // enum name otherwise, for example "OutlookTaskItem" or
                            // "Outlook_UnhandledItem".
                            string ctype = comp.type == ComOutlookItem.olType.Mail ? "Msg" : comp.type.ToString();
                            addDropFile(path, comp.props, "Outlook" + ctype + "Item");
                        }
                        else
                        {
                            // Attachment mode. The maximum grows by every attachment, but only
                            // attachments whose FileName exactly matches a dragged name are saved
                            // and stepped. A single props map is cleared and reused for each one.
                            if (comp.type != ComOutlookItem.olType.Note)
                            {
                                atts = (IEnumerable)ComProp(item, "Attachments");
                                if (atts != null)
                                {
                                    progressBar1.Maximum += (int)ComProp(atts, "Count");
                                    IDictionary<string, string> props = new Dictionary<string, string>();
                                    IEnumerator e2 = atts.GetEnumerator();
                                    while (e2.MoveNext())
                                    {
                                        try
                                        {
                                            string name = ComProp(e2.Current, "FileName").ToString();
                                            if (attachmentList.Contains(name))
                                            {
                                                props.Clear();
                                                props.Add("AttachmentName", name);
                                                // https://msdn.microsoft.com/en-us/library/microsoft.office.interop.outlook.attachment_methods%28v=office.11%29.aspx
                                                // SaveAs(Path, Type) (Type optional: https://msdn.microsoft.com/en-us/library/microsoft.office.interop.outlook.olattachmenttype%28v=office.14%29.aspx)
                                                string path = getDropPath(name);
                                                // Each attachment is saved under a fresh stamped
                                                // name that keeps its extension, then printed with
                                                // its original name as an extra line.
                                                ComCall(e2.Current, "SaveAsFile", new object[] { path });
                                                addDropFile(path, props);
                                            }
                                        }
                                        catch (System.Exception ex)
                                        {
                                            err(ex);
                                        }
                                        finally
                                        {
                                            Marshal.ReleaseComObject(e2.Current);
                                        }
                                    }
                                }
                            }
                        }
                    }
                    catch (System.Exception ex)
                    {
                        err(ex);
                    }
                    finally
                    {
                        // The per-item COM references are released even when processing the item
                        // threw; each attachment was already released inside its own loop.
                        if (atts != null)
                        {
                            Marshal.ReleaseComObject(atts);
                            atts = null;
                        }
                        if (item != null)
                        {
                            Marshal.ReleaseComObject(item);
                            item = null;
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                err(ex);
            }
            finally
            {
                // The application reference is released on every path once a connection was made.
                Marshal.ReleaseComObject(outlook);
                outlook = null;
            }
        }


        /// <summary>
        /// Reads the dragged file names from the FileGroupDescriptor stream. Every byte is first
        /// dumped to standard error with its index, along with the first four bytes read as a
        /// count. Names start at byte 76 and then every 332 bytes, so two entries are read at 76
        /// and 408. Each name is read byte by byte until a zero byte or 260 bytes, with each byte
        /// mapped directly to one char. Empty names are skipped.
        /// </summary>
        private ArrayList ComOutlookDropFiles(DragEventArgs e)
        {

            MemoryStream ms = (MemoryStream)e.Data.GetData("FileGroupDescriptor");
            Console.Error.WriteLine("bytes: ");
            byte[] bytes = ms.ToArray();
            for (int i = 0; i < bytes.Length; i++)
            {
                Console.Error.Write(i + "=" + (char)bytes[i] + "\t");
            }
            Console.Error.Write("\n");
            Console.Error.WriteLine("count: " + BitConverter.ToUInt32(bytes, 0));

            ArrayList al = new ArrayList();
            for (int i = 76; i < bytes.Length; i += 332)
            {
                string s = "";
                for (int j = 0; j < 260; j++)
                {
                    if (bytes[i + j] == 0)
                    {
                        break;
                    }
                    s += (char)bytes[i + j];
                }
                if (s != "")
                {
                    al.Add(s);
                }
            }
            foreach (string s in al)
            {
                Console.Error.WriteLine("al: " + s);
            }
            return al;
        }

        /// <summary>
        /// Parses the drag's text into one map per row. The text is taken from the first available
        /// of the string, text and Unicode text formats. The first line gives tab-separated column
        /// names, and each later line is one row: a header "Subject\tSize" and a row "Hello\t12"
        /// give {Subject: Hello, Size: 12}. Columns with an empty header are skipped, and a row is
        /// kept only if it yields at least one pair. With no text or a single line, the list is
        /// empty.
        /// </summary>
        private IList<IDictionary<string, string>> ComOutlookDropText(DragEventArgs e)
        {
            IList<IDictionary<string, string>> ret = new List<IDictionary<string, string>>();
            string s = string.Empty;
            if (e.Data.GetDataPresent(DataFormats.StringFormat))
            {
                s = (string)e.Data.GetData(DataFormats.StringFormat);
            }
            else if (e.Data.GetDataPresent(DataFormats.Text))
            {
                s = (string)e.Data.GetData(DataFormats.Text);
            }
            else if (e.Data.GetDataPresent(DataFormats.UnicodeText))
            {
                s = (string)e.Data.GetData(DataFormats.UnicodeText);
            }
            if (s != string.Empty)
            {
                string[] lines = s.Split('\n');
                // A single line holds only the header, so no rows are produced.
                if (lines.Length > 1)
                {
                    string[] header = lines[0].TrimEnd('\r').Split('\t');
                    for (int i = 1; i < lines.Length; i++)
                    {
                        IDictionary<string, string> props = new Dictionary<string, string>();
                        string[] fields = lines[i].TrimEnd('\r').Split('\t');
                        // Fields are paired only up to the shorter of the header and the row. TrimEnd
                        // above drops a trailing "\r" from each line.
                        for (int j = 0; j < Math.Min(fields.Length, header.Length); j++)
                        {
                            if (header[j] != "")
                            {
                                props.Add(header[j], fields[j]);
                            }
                        }
                        if (props.Count > 0)
                        {
                            // Rows keep their order, which ComOutlookDrop relies on to pair each
                            // row with a selected item.
                            ret.Add(props);
                        }
                    }
                }
            }
            return ret;
        }
    }
}
