/*
 * Shows a dialog that lists the tokens present in PKCS#11 slots and runs a reset call on the one
 * the user picks. On load the library is initialised and a timer starts; each tick asks for the
 * slot count and rebuilds the list only when that count changes. Each entry's text carries its
 * slot ID, which the button handler parses back out before calling the reset function and showing
 * whether it returned zero. The shared state is the list box contents plus the last count seen,
 * which a sentinel value forces to rebuild.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.Runtime.InteropServices;

namespace HotFix
{
    /// <summary>
    /// Single dialog window whose PKCS#11 calls all run on the UI thread, from the load, timer and
    /// click handlers.
    /// </summary>
    public class Form1 : Form
    {
        #region Declaration

        /// <summary>
        /// Owns the timer, so disposing it in Dispose also stops and releases the timer.
        /// </summary>
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.GroupBox groupBox1;
        private System.Windows.Forms.ListBox listbox_TokenList;
        private System.Windows.Forms.Button button_ApplyHotFix;
        private System.Windows.Forms.Timer timer_RefreshList;
        /// <summary>
        /// Holds the last slot count seen by the timer.
        /// </summary>
        private ulong Current_SlotCount;
     
        #region Structures
        /// <summary>
        /// Two-byte version record laid out in field order so it can be filled by native code.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct CK_VERSION
        {
             public byte major; 
             public byte minor;

             /// <summary>
             /// The parameter is ignored; it only gives the struct a constructor that zeroes both
             /// fields.
             /// </summary>
             public CK_VERSION(long NoUse)
             {
                 major = 0;
                 minor = 0;
             }

        }
 

        /// <summary>
        /// Token description filled by C_GetTokenInfo; the marshalled layout follows field order,
        /// so fields must not be reordered or resized.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct CK_TOKEN_INFO
        {
           
             [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
             public byte[] label;
             [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
             public byte[] manufacturerID;
             [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
             public byte[] model;
             [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
             public byte[] serialNumber;

             public UInt32 flags;
             public UInt32 ulMaxSessionCount;
             public UInt32 ulSessionCount;
             public UInt32 ulMaxRwSessionCount;
             public UInt32 ulRwSessionCount;
             public UInt32 ulMaxPinLen;
             public UInt32 ulMinPinLen;
             public UInt32 ulTotalPublicMemory;
             public UInt32 ulFreePublicMemory;
             public UInt32 ulTotalPrivateMemory;
             public UInt32 ulFreePrivateMemory;

             public CK_VERSION hardwareVersion;
             public CK_VERSION firmwareVersion;

             [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
             public byte[] utcTime;

             /// <summary>
             /// Allocates each array at its marshalled size, so the label loop in the timer handler
             /// can read 32 bytes.
             /// </summary>
             public CK_TOKEN_INFO(long NoUse)
             {
                 label = new byte[32];
                 manufacturerID = new byte[32];
                 model = new byte[16];
                 serialNumber = new byte[16];

                 flags = 0;
                 ulMaxSessionCount = 1;
                 ulSessionCount = 2;
                 ulMaxRwSessionCount = 3;
                 ulRwSessionCount = 4;
                 ulMaxPinLen = 5;
                 ulMinPinLen = 6;
                 ulTotalPublicMemory = 7;
                 ulFreePublicMemory = 8;
                 ulTotalPrivateMemory = 9;
                 ulFreePrivateMemory = 0;

                 hardwareVersion = new CK_VERSION(0);
                 firmwareVersion = new CK_VERSION(0);

                 utcTime = new byte[16];
             }
            
        }

        #endregion

        #region PKCS#11 API

        /// <summary>
        /// Each import returns a status code that the callers treat as success only when it is 0.
        /// </summary>
        [DllImport("acospkcs11.dll", SetLastError = true)]
        private static extern uint C_Initialize(System.IntPtr pInitArgs);


        /// <summary>
        /// Passing null for the list asks only for the count; a non-null array of that length
        /// receives the slot IDs.
        /// </summary>
        [DllImport("acospkcs11.dll", SetLastError = true)]
        private static extern uint C_GetSlotList(byte tokenPresent, uint[] pSlotList, out uint pulCount);

        [DllImport("acospkcs11.dll", SetLastError = true)]
        private static extern uint C_GetTokenInfo(uint slotID, out CK_TOKEN_INFO pInfo);

        /// <summary>
        /// Called by the click handler with the parsed slot ID and a zero pointer; only a 0 result
        /// is reported as success.
        /// </summary>
        [DllImport("acospkcs11.dll", SetLastError = true)]
        private static extern uint C_ACS_ResetObjectFlags(uint slotID, System.IntPtr pReserved);

        #endregion

        #endregion
 

        #region Constructors

        public Form1()
        {
            InitializeComponent();
        }

        #endregion
        #region Dispose

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #endregion
        #region InitializeComponent

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Form1));
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.listbox_TokenList = new System.Windows.Forms.ListBox();
            this.button_ApplyHotFix = new System.Windows.Forms.Button();
            this.timer_RefreshList = new System.Windows.Forms.Timer(this.components);
            this.groupBox1.SuspendLayout();
            this.SuspendLayout();
            // 
            // groupBox1
            // 
            this.groupBox1.Controls.Add(this.listbox_TokenList);
            this.groupBox1.Location = new System.Drawing.Point(12, 12);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new System.Drawing.Size(266, 144);
            this.groupBox1.TabIndex = 0;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "Select Token";
            // 
            // listbox_TokenList
            // 
            this.listbox_TokenList.FormattingEnabled = true;
            this.listbox_TokenList.Location = new System.Drawing.Point(15, 19);
            this.listbox_TokenList.Name = "listbox_TokenList";
            this.listbox_TokenList.ScrollAlwaysVisible = true;
            this.listbox_TokenList.Size = new System.Drawing.Size(235, 108);
            this.listbox_TokenList.TabIndex = 0;
            // 
            // button_ApplyHotFix
            // 
            this.button_ApplyHotFix.Location = new System.Drawing.Point(203, 162);
            this.button_ApplyHotFix.Name = "button_ApplyHotFix";
            this.button_ApplyHotFix.Size = new System.Drawing.Size(75, 23);
            this.button_ApplyHotFix.TabIndex = 1;
            this.button_ApplyHotFix.Text = "Apply HotFix";
            this.button_ApplyHotFix.UseVisualStyleBackColor = true;
            this.button_ApplyHotFix.Click += new System.EventHandler(this.button_ApplyHotFix_Click);
            // 
            // timer_RefreshList
            // 
            this.timer_RefreshList.Tick += new System.EventHandler(this.timer_RefreshList_Tick);
            // 
            // Form1
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(290, 192);
            this.Controls.Add(this.button_ApplyHotFix);
            this.Controls.Add(this.groupBox1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "Form1";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "HotFix";
            this.Load += new System.EventHandler(this.Form1_Load);
            this.groupBox1.ResumeLayout(false);
            this.ResumeLayout(false);
        }

        #endregion
        /// <summary>
        /// Initialises the library before the timer's first slot query, and sets a count no uint
        /// can reach so that first tick always fills the list.
        /// </summary>
        private void Form1_Load(object sender, EventArgs e)
        {
            C_Initialize(IntPtr.Zero); 
            button_ApplyHotFix.Enabled = false;
            Current_SlotCount = ulong.MaxValue;
            timer_RefreshList.Start();
        }

        private void timer_RefreshList_Tick(object sender, EventArgs e)
        {

            uint pslot_count=0; 
            byte TokenPresent=1;

            // A failing query leaves the list and button as they were until a later tick.
            if(C_GetSlotList(TokenPresent, null, out pslot_count) != 0)
                return;

            //Token Change 
            if(pslot_count != Current_SlotCount)
            {
                // Only a change in the count causes a rebuild; the same number of tokens keeps the
                // old entries.
                listbox_TokenList.Items.Clear();
                Current_SlotCount = pslot_count;

                // Holds as many slot IDs as the count passed in says.
                uint[] pslot_list= new uint[pslot_count];      

                if(C_GetSlotList(TokenPresent, pslot_list, out pslot_count) != 0)
                {
                    // No count matches this, so the next tick rebuilds the list.
                    Current_SlotCount = ulong.MaxValue;
                    return; 
                }
 

                // Slots whose info call fails are skipped, so the list can hold fewer entries than
                // the slot count.
                for(uint i=0; i<pslot_count; i++)
                {
                    CK_TOKEN_INFO token_info=new CK_TOKEN_INFO(0); 
                    if(C_GetTokenInfo(pslot_list[i], out token_info)==0)
                    {
                        char[] c = new char[32];

                         // Copies the full 32 label bytes one to one into characters, so any
                         // padding stays in the shown text.
                         for (int j = 0; j < 32; j++)
                            c[j] = (char)token_info.label[j];

                        string Token_label= new string(c);
                        // button_ApplyHotFix_Click parses the slot ID back out of this text,
                        // between '#' and the next space, so keep the "SlotID #<id> : " format in
                        // step with it.
                        Token_label = "SlotID #"+ pslot_list[i].ToString() +" : "+ Token_label;
                        listbox_TokenList.Items.Add(Token_label); 
                    }
                }
                
                //Set for default highlight
                if(listbox_TokenList.Items.Count!=0)
                    listbox_TokenList.SetSelected(0, true);  
            }
            
            // Runs on every tick, so the button follows whether the list has any entries.
            if(listbox_TokenList.Items.Count == 0) 
                button_ApplyHotFix.Enabled = false;
            else 
                button_ApplyHotFix.Enabled = true;
        }
         

        private void button_ApplyHotFix_Click(object sender, EventArgs e)
        {
            //get the selected slotID value.
            string strSelectedItem = listbox_TokenList.SelectedItem.ToString(); 
            // For "SlotID #5 : ABC", '#' is at 7, so the ID starts at 8, the next space is at 9,
            // and Substring(8, 1) yields "5".
            int idStart = strSelectedItem.IndexOf('#') + 1;
            int idEnd = strSelectedItem.IndexOf(' ', idStart);
            uint SlotID = Convert.ToUInt32(strSelectedItem.Substring(idStart, idEnd - idStart));
            if( C_ACS_ResetObjectFlags(SlotID, IntPtr.Zero) == 0)
                MessageBox.Show("HotFix is Successful.", "HotFix Result", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
            else
                MessageBox.Show("HotFix is Failed.", "HotFix Result", MessageBoxButtons.OK, MessageBoxIcon.Error);
 
        }

        
    }
}
