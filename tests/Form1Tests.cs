/*
 * Drives Form1 through xUnit tests: each test points the ACOSPKCS11_TOKENS variable at its own
 * temp file, writes token lines into it and waits for the form's list and apply button to follow.
 * WaitFor pumps Windows messages until a condition holds, and ClickForMessage reads back the text
 * of the message box that a click opens.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace HotFix.Tests
{
    public class Form1Tests : IDisposable
    {
        #region Helpers

        private readonly string tokenFile = Path.GetTempFileName();
        private readonly Form1 form;
        private readonly ListBox list;
        private readonly Button apply;

        public Form1Tests()
        {
            // Set before the form is created, so the form is given the still empty temp file that
            // the tests rewrite.
            Environment.SetEnvironmentVariable("ACOSPKCS11_TOKENS", tokenFile);
            form = new Form1();
            // Find searches nested controls too, and indexing with zero throws if the named
            // control is absent.
            list = (ListBox)form.Controls.Find("listbox_TokenList", true)[0];
            apply = (Button)form.Controls.Find("button_ApplyHotFix", true)[0];
        }

        /// <summary>
        /// xUnit builds a new instance for every test and calls Dispose after it, so each test gets
        /// its own form and token file.
        /// </summary>
        public void Dispose()
        {
            form.Dispose();
            File.Delete(tokenFile);
        }

        private void ShowWithTwoTokens()
        {
            // Each line holds a slot number and a name, so "3 First Token" should appear as
            // "SlotID #3 : First Token".
            File.WriteAllText(tokenFile, "3 First Token\n12 Second Token\n");
            form.Show();
            WaitFor(() => list.Items.Count == 2);
        }

        private static void WaitFor(Func<bool> condition)
        {
            // Polls every 20 ms for up to ten seconds, pumping messages so the form can react, and
            // the final assert fails the test if the condition never held.
            DateTime end = DateTime.Now.AddSeconds(10);
            while (!condition() && DateTime.Now < end)
            {
                Application.DoEvents();
                System.Threading.Thread.Sleep(20);
            }
            Assert.True(condition());
        }

        /// <summary>
        /// Clicks the button and returns the text of the message box it shows, closing the box.
        /// </summary>
        private static string ClickForMessage(Button button)
        {
            string text = null;
            Timer closer = new Timer();
            closer.Interval = 100;
            // Ticks on the UI thread while the modal box pumps messages, finding any open form
            // with a non-public msgbox_text field; if the click shows no such form, null is
            // returned.
            closer.Tick += delegate
            {
                foreach (Form open in Application.OpenForms)
                {
                    FieldInfo field = open.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
                    if (field != null)
                    {
                        text = (string)field.GetValue(open);
                        closer.Stop();
                        open.Close();
                        return;
                    }
                }
            };
            closer.Start();
            button.PerformClick();
            closer.Dispose();
            return text;
        }

        #endregion

        [Fact]
        public void Start_OpensWindowWithApplyDisabled()
        {
            form.Show();
            Application.DoEvents();

            Assert.Equal("HotFix", form.Text);
            Assert.NotNull(form.Icon);
            Assert.Equal("Select Token", form.Controls.Find("groupBox1", true)[0].Text);
            Assert.False(apply.Enabled);
        }

        [Fact]
        public void TokenList_FollowsTokensPluggedAndPulled()
        {
            ShowWithTwoTokens();
            Assert.Equal("SlotID #3 : First Token", list.Items[0].ToString().TrimEnd());
            Assert.Equal("SlotID #12 : Second Token", list.Items[1].ToString().TrimEnd());
            // The first entry is expected to be selected without any action from the test, which
            // is what enables the button.
            Assert.Equal(0, list.SelectedIndex);
            Assert.True(apply.Enabled);

            File.WriteAllText(tokenFile, "12 Second Token\n");
            WaitFor(() => list.Items.Count == 1);
            Assert.Equal("SlotID #12 : Second Token", list.Items[0].ToString().TrimEnd());

            // An empty file means no tokens, so both the list and the button state must follow.
            File.WriteAllText(tokenFile, "");
            WaitFor(() => list.Items.Count == 0);
            WaitFor(() => !apply.Enabled);
        }

        [Fact]
        public void TokenList_ListsTwentyAndMoreTokens()
        {
            string tokens = "";
            for (int slot = 1; slot <= 20; slot++)
                tokens += slot + " Token\n";
            File.WriteAllText(tokenFile, tokens);
            form.Show();
            WaitFor(() => list.Items.Count == 20);

            // Going from 20 to 21 lines checks that the list is not capped at twenty; index 20
            // holds slot 21.
            File.WriteAllText(tokenFile, tokens + "21 Token\n");
            WaitFor(() => list.Items.Count == 21);
            Assert.Equal("SlotID #21 : Token", list.Items[20].ToString().TrimEnd());
        }

        [Fact]
        public void ApplyHotFix_ResetsSelectedSlotOrReportsFailure()
        {
            ShowWithTwoTokens();
            list.SelectedIndex = 1;

            Assert.Equal("HotFix is Successful.", ClickForMessage(apply));

            // Same count, so the list keeps the entry of slot 12, which is no longer present.
            File.WriteAllText(tokenFile, "3 First Token\n7 Third Token\n");
            // The count does not change here, so a fixed pause stands in for WaitFor before
            // clicking.
            Application.DoEvents();
            System.Threading.Thread.Sleep(300);
            Application.DoEvents();
            Assert.Equal("HotFix is Failed.", ClickForMessage(apply));
        }
    }
}
