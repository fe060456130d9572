/*
 * Builds a fixed-size sign in dialog that shows the venue id, with an optional message on a second
 * line, above a user name box and a masked password box. OK sets credentialsAccepted before
 * closing, and UserName and Password read the boxes' current text.
 */
using System.Drawing;
using System.Windows.Forms;

namespace TimeAndAttendance.Forms
{
    /// <summary>
    /// Asks for the user name and password that sign this machine in for a venue.
    /// </summary>
    public class CredentialsPrompt : Form
    {
        /// <summary>
        /// True only once the user has pressed OK.
        /// </summary>
        public bool credentialsAccepted;

        private readonly TextBox mUserName = new TextBox { Location = new Point(90, 62), Width = 220 };
        /// <summary>
        /// UseSystemPasswordChar only masks what is shown, and Password still returns the text as
        /// typed.
        /// </summary>
        private readonly TextBox mPassword = new TextBox { Location = new Point(90, 92), Width = 220, UseSystemPasswordChar = true };

        public CredentialsPrompt(int pVenueID, string pMessage)
        {
            Text = "Sign in";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(320, 160);

            Button lOK = new Button { Text = "OK", Location = new Point(154, 125) };
            Button lCancel = new Button { Text = "Cancel", Location = new Point(235, 125), DialogResult = DialogResult.Cancel };
            // Setting DialogResult closes a form shown with ShowDialog, so the flag is set first;
            // Cancel, Esc and the close box all leave it false.
            lOK.Click += (pSender, pArgs) =>
            {
                credentialsAccepted = true;
                DialogResult = DialogResult.OK;
            };

            // The tests' prompt answerer depends on this order: it fills the first TextBox with
            // the user name and the second with the password, and joins the Label texts.
            Controls.AddRange(new Control[]
            {
                new Label { Text = "Venue " + pVenueID + (string.IsNullOrEmpty(pMessage) ? string.Empty : "\n" + pMessage), Location = new Point(10, 8), Size = new Size(300, 50) },
                new Label { Text = "User name", Location = new Point(10, 65), AutoSize = true },
                mUserName,
                new Label { Text = "Password", Location = new Point(10, 95), AutoSize = true },
                mPassword,
                lOK,
                lCancel
            });
            // Enter clicks OK and Esc clicks Cancel, so the keyboard takes the same paths as the
            // buttons.
            AcceptButton = lOK;
            CancelButton = lCancel;
        }

        public string UserName
        {
            get { return mUserName.Text; }
        }

        public string Password
        {
            get { return mPassword.Text; }
        }
    }
}
