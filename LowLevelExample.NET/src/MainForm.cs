/*
 * A Windows Forms demo that drives a document reader's Camera, Signals, Imaging and UHF modules
 * through their low-level calls, one tab each for document reads and UHF tags. Both tabs start
 * with InitialiseErrorHandlerAndLogging, which loads puSettings once, and every later module call
 * reads or updates that shared object. A document read is a chain of callbacks: DetectDocument
 * fills puDocPosition, DocDetectCallback takes one snapshot with the ir settings and one with the
 * vis settings, TakeSnapshotCallback post-processes each, and PostProcessCallback either shows the
 * visible image or runs ReadCodeline, whose text OCRCallback writes to the Codeline label. UHF
 * buttons queue commands whose results all come back through DataCallback, told apart by sequence
 * number. Callbacks that touch controls pass through _threadHelperControl so they run on the UI
 * thread.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using System.Text;

using TORRADOR.Readers;
using TORRADOR.Readers.Modules;
using TORRADOR.Readers.FullPage;
using TORRADOR.Readers.FullPage.LowLevel;

namespace LowLevelExample.NET
{
	/// <summary>
	/// Holds all of the demo's state: the controls of both tabs, the settings loaded by
	/// Reader.LoadSettings, the detected document position and the values ReadCodeline writes back
	/// by reference.
	/// </summary>
	public class MainForm : System.Windows.Forms.Form
	{
		private System.ComponentModel.IContainer components;
		private System.Windows.Forms.TabControl tabControlMain;
		private System.Windows.Forms.TabPage tabPageDocRead;
		private System.Windows.Forms.Button ReadDocument;
		private System.Windows.Forms.Button Shutdown;
		private System.Windows.Forms.Button Initialise;
		/// <summary>
		/// Receives the decoded codeline text from OCRCallback, which clears it when a read returns
		/// no data.
		/// </summary>
		private System.Windows.Forms.Label Codeline;
		private System.Windows.Forms.TabPage tabPageUHF;
		private System.Windows.Forms.Button buttonInitUHF;
		private System.Windows.Forms.Button buttonGetEPC;
		private System.Windows.Forms.Button buttonGetTID;
		private System.Windows.Forms.Button buttonGetMemoryBank;
		private System.Windows.Forms.Button buttonShutdownUHF;
		/// <summary>
		/// Every UHF handler and DataCallback appends a line here, and nothing clears it, so the
		/// log grows for the life of the form.
		/// </summary>
		private System.Windows.Forms.TextBox txtUHFOutput;
		/// <summary>
		/// The selected index of this list is cast straight to UHF.MemoryBank in
		/// buttonGetMemoryBank_Click, so the order of its items must match that enum's numbering.
		/// </summary>
		private System.Windows.Forms.ComboBox comboUHFMemoryBank;
		private System.Windows.Forms.Label labelUHFMemoryBank;
		/// <summary>
		/// No Minimum or Maximum is set on either up-down control, so they keep the WinForms
		/// default range of 0 to 100, and the uint casts in buttonGetMemoryBank_Click never see a
		/// negative value.
		/// </summary>
		private System.Windows.Forms.NumericUpDown numudUHFLength;
		private System.Windows.Forms.NumericUpDown numudUHFOffset;
		private System.Windows.Forms.Label labelUHFOffset;
		private System.Windows.Forms.Label labelUHFLength;
		private System.Windows.Forms.Button buttonGetTagsInField;
		private System.Windows.Forms.Button buttonGetMemoryFromMap;
        /// <summary>
        /// Shows the latest post-processed visible image; DisplayVisibleImageCallback disposes the
        /// previous bitmap when it puts in a new one.
        /// </summary>
        private PictureBox VisibleImage;

		// Control used to invoke callback events so we are returned
		// to the UI thread when point implementing callbacks.
		private Control _threadHelperControl;

        /// <summary>
        /// Shared by both tabs, so logging, settings and the error handler are set up once,
        /// whichever Initialise button is pressed first, and again after Doc Read's Shutdown.
        /// </summary>
        private bool prLoggingInitialised;
        /// <summary>
        /// Filled by Reader.LoadSettings, then passed whole or by sub-field reference to every
        /// module call, so those calls can write changes back into it.
        /// </summary>
        private ReaderSettings puSettings;
        /// <summary>
        /// Passed by reference to Camera.DetectDocument and later to PostProcessImage and
        /// ReadCodeline, so each new detection replaces the position that later processing uses.
        /// </summary>
        private Box puDocPosition;
        /// <summary>
        /// These sequence numbers go with each UHF command, and all five commands share
        /// DataCallback, whose switch uses them to tell the replies apart, so the values must stay
        /// distinct.
        /// </summary>
        private const int SEQ_NO_UHF_GETEPC = 1;
        private const int SEQ_NO_UHF_GETTID = 2;
        private const int SEQ_NO_UHF_GETMEM = 3;
        private const int SEQ_NO_UHF_GETTAGSINFIELD = 4;
        private const int SEQ_NO_UHF_GETTAGMEMFROMAMP = 5;

        // OCR
        private bool puTooLight;
        /// <summary>
        /// Together with puTooLight these are passed by reference to Imaging.ReadCodeline, the only
        /// call in this form that uses them.
        /// </summary>
        private bool puUpsideDown;
        private int puThresholdUsed;
        private int puDirtPosition;
				
		public MainForm()
		{
			InitializeComponent();

			// Initialise the thread helper required for callbacks
			_threadHelperControl = new Control();
			// Forces the helper's window handle to be created now, on the thread building the
			// form. With no handle, InvokeRequired returns false on every thread, and the
			// callbacks would run on whatever thread raised them.
			_threadHelperControl.CreateControl();

            // Created up front so that a valid Box already exists when the first DetectDocument
            // call passes it by reference.
            this.puDocPosition = new Box();
		}

		protected override void Dispose( bool disposing )
		{
			// Contained components are released only on explicit disposal; when disposing is false
			// the call goes straight to the base class.
			if( disposing )
			{
				if( components != null )
					components.Dispose();
			}
			base.Dispose( disposing );
		}

		/// <summary>
		/// Builds both tabs. Layout is suspended while the controls are added, and the two
		/// NumericUpDowns are bracketed by BeginInit and EndInit so their properties are applied
		/// together.
		/// </summary>
		private void InitializeComponent()
		{
			this.tabControlMain = new System.Windows.Forms.TabControl();
			this.tabPageDocRead = new System.Windows.Forms.TabPage();
			this.ReadDocument = new System.Windows.Forms.Button();
			this.Shutdown = new System.Windows.Forms.Button();
			this.Initialise = new System.Windows.Forms.Button();
			this.Codeline = new System.Windows.Forms.Label();
			this.tabPageUHF = new System.Windows.Forms.TabPage();
			this.buttonGetMemoryFromMap = new System.Windows.Forms.Button();
			this.buttonGetTagsInField = new System.Windows.Forms.Button();
			this.labelUHFLength = new System.Windows.Forms.Label();
			this.labelUHFOffset = new System.Windows.Forms.Label();
			this.numudUHFOffset = new System.Windows.Forms.NumericUpDown();
			this.numudUHFLength = new System.Windows.Forms.NumericUpDown();
			this.labelUHFMemoryBank = new System.Windows.Forms.Label();
			this.comboUHFMemoryBank = new System.Windows.Forms.ComboBox();
			this.txtUHFOutput = new System.Windows.Forms.TextBox();
			this.buttonShutdownUHF = new System.Windows.Forms.Button();
			this.buttonGetMemoryBank = new System.Windows.Forms.Button();
			this.buttonGetTID = new System.Windows.Forms.Button();
			this.buttonGetEPC = new System.Windows.Forms.Button();
			this.buttonInitUHF = new System.Windows.Forms.Button();
            this.VisibleImage = new System.Windows.Forms.PictureBox();
			this.tabControlMain.SuspendLayout();
			this.tabPageDocRead.SuspendLayout();
			this.tabPageUHF.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)(this.numudUHFOffset)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.numudUHFLength)).BeginInit();
			this.SuspendLayout();
			// 
			// tabControlMain
			// 
			this.tabControlMain.Controls.Add(this.tabPageDocRead);
			this.tabControlMain.Controls.Add(this.tabPageUHF);
			this.tabControlMain.Dock = System.Windows.Forms.DockStyle.Fill;
			this.tabControlMain.Location = new System.Drawing.Point(0, 0);
			this.tabControlMain.Name = "tabControlMain";
			this.tabControlMain.SelectedIndex = 0;
			this.tabControlMain.Size = new System.Drawing.Size(776, 398);
			this.tabControlMain.TabIndex = 0;
			// 
			// tabPageDocRead
			// 
			this.tabPageDocRead.Controls.Add(this.VisibleImage);
			this.tabPageDocRead.Controls.Add(this.ReadDocument);
			this.tabPageDocRead.Controls.Add(this.Shutdown);
			this.tabPageDocRead.Controls.Add(this.Initialise);
			this.tabPageDocRead.Controls.Add(this.Codeline);
			this.tabPageDocRead.Location = new System.Drawing.Point(4, 22);
			this.tabPageDocRead.Name = "tabPageDocRead";
			this.tabPageDocRead.Size = new System.Drawing.Size(768, 372);
			this.tabPageDocRead.TabIndex = 0;
			this.tabPageDocRead.Text = "Doc Read";
			// 
			// ReadDocument
			// 
			this.ReadDocument.Location = new System.Drawing.Point(12, 56);
			this.ReadDocument.Name = "ReadDocument";
			this.ReadDocument.Size = new System.Drawing.Size(152, 23);
			this.ReadDocument.TabIndex = 8;
			this.ReadDocument.Text = "Read Document";
			this.ReadDocument.Click += new System.EventHandler(this.ReadDocument_Click);
			// 
			// Shutdown
			// 
			this.Shutdown.Location = new System.Drawing.Point(12, 88);
			this.Shutdown.Name = "Shutdown";
			this.Shutdown.Size = new System.Drawing.Size(152, 24);
			this.Shutdown.TabIndex = 7;
			this.Shutdown.Text = "Shutdown";
			this.Shutdown.Click += new System.EventHandler(this.Shutdown_Click);
			// 
			// Initialise
			// 
			this.Initialise.Location = new System.Drawing.Point(12, 24);
			this.Initialise.Name = "Initialise";
			this.Initialise.Size = new System.Drawing.Size(152, 23);
			this.Initialise.TabIndex = 6;
			this.Initialise.Text = "Initialise";
			this.Initialise.Click += new System.EventHandler(this.Initialise_Click);
			// 
			// Codeline
			// 
			this.Codeline.Font = new System.Drawing.Font("Courier New", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.Codeline.Location = new System.Drawing.Point(212, 306);
			this.Codeline.Name = "Codeline";
			this.Codeline.Size = new System.Drawing.Size(544, 64);
			this.Codeline.TabIndex = 10;
			// 
			// tabPageUHF
			// 
			this.tabPageUHF.Controls.Add(this.buttonGetMemoryFromMap);
			this.tabPageUHF.Controls.Add(this.buttonGetTagsInField);
			this.tabPageUHF.Controls.Add(this.labelUHFLength);
			this.tabPageUHF.Controls.Add(this.labelUHFOffset);
			this.tabPageUHF.Controls.Add(this.numudUHFOffset);
			this.tabPageUHF.Controls.Add(this.numudUHFLength);
			this.tabPageUHF.Controls.Add(this.labelUHFMemoryBank);
			this.tabPageUHF.Controls.Add(this.comboUHFMemoryBank);
			this.tabPageUHF.Controls.Add(this.txtUHFOutput);
			this.tabPageUHF.Controls.Add(this.buttonShutdownUHF);
			this.tabPageUHF.Controls.Add(this.buttonGetMemoryBank);
			this.tabPageUHF.Controls.Add(this.buttonGetTID);
			this.tabPageUHF.Controls.Add(this.buttonGetEPC);
			this.tabPageUHF.Controls.Add(this.buttonInitUHF);
			this.tabPageUHF.Location = new System.Drawing.Point(4, 22);
			this.tabPageUHF.Name = "tabPageUHF";
			this.tabPageUHF.Size = new System.Drawing.Size(768, 372);
			this.tabPageUHF.TabIndex = 1;
			this.tabPageUHF.Text = "UHF";
			// 
			// buttonGetMemoryFromMap
			// 
			this.buttonGetMemoryFromMap.Location = new System.Drawing.Point(15, 140);
			this.buttonGetMemoryFromMap.Name = "buttonGetMemoryFromMap";
			this.buttonGetMemoryFromMap.Size = new System.Drawing.Size(149, 23);
			this.buttonGetMemoryFromMap.TabIndex = 13;
			this.buttonGetMemoryFromMap.Text = "Get Memory From Map";
			this.buttonGetMemoryFromMap.Click += new System.EventHandler(this.buttonGetMemoryFromMap_Click);
			// 
			// buttonGetTagsInField
			// 
			this.buttonGetTagsInField.Location = new System.Drawing.Point(15, 111);
			this.buttonGetTagsInField.Name = "buttonGetTagsInField";
			this.buttonGetTagsInField.Size = new System.Drawing.Size(152, 23);
			this.buttonGetTagsInField.TabIndex = 12;
			this.buttonGetTagsInField.Text = "Get Tags in Field";
			this.buttonGetTagsInField.Click += new System.EventHandler(this.buttonGetTagsInField_Click);
			// 
			// labelUHFLength
			// 
			this.labelUHFLength.Location = new System.Drawing.Point(208, 224);
			this.labelUHFLength.Name = "labelUHFLength";
			this.labelUHFLength.Size = new System.Drawing.Size(48, 23);
			this.labelUHFLength.TabIndex = 11;
			this.labelUHFLength.Text = "Length:";
			// 
			// labelUHFOffset
			// 
			this.labelUHFOffset.Location = new System.Drawing.Point(144, 224);
			this.labelUHFOffset.Name = "labelUHFOffset";
			this.labelUHFOffset.Size = new System.Drawing.Size(40, 23);
			this.labelUHFOffset.TabIndex = 10;
			this.labelUHFOffset.Text = "Offset:";
			// 
			// numudUHFOffset
			// 
			this.numudUHFOffset.Location = new System.Drawing.Point(144, 248);
			this.numudUHFOffset.Name = "numudUHFOffset";
			this.numudUHFOffset.Size = new System.Drawing.Size(48, 20);
			this.numudUHFOffset.TabIndex = 9;
			// 
			// numudUHFLength
			// 
			this.numudUHFLength.Location = new System.Drawing.Point(200, 248);
			this.numudUHFLength.Name = "numudUHFLength";
			this.numudUHFLength.Size = new System.Drawing.Size(48, 20);
			this.numudUHFLength.TabIndex = 8;
			// 
			// labelUHFMemoryBank
			// 
			this.labelUHFMemoryBank.Location = new System.Drawing.Point(12, 224);
			this.labelUHFMemoryBank.Name = "labelUHFMemoryBank";
			this.labelUHFMemoryBank.TabIndex = 7;
			this.labelUHFMemoryBank.Text = "Memory Bank:";
			// 
			// comboUHFMemoryBank
			// 
			this.comboUHFMemoryBank.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.comboUHFMemoryBank.Items.AddRange(new object[] {
            "Reserved",
            "EPC",
            "TID",
            "User"});
			this.comboUHFMemoryBank.SelectedIndex = 0;
			this.comboUHFMemoryBank.Location = new System.Drawing.Point(12, 248);
			this.comboUHFMemoryBank.Name = "comboUHFMemoryBank";
			this.comboUHFMemoryBank.Size = new System.Drawing.Size(121, 21);
			this.comboUHFMemoryBank.TabIndex = 6;
			// 
			// txtUHFOutput
			// 
			this.txtUHFOutput.Location = new System.Drawing.Point(264, 72);
			this.txtUHFOutput.Multiline = true;
			this.txtUHFOutput.Name = "txtUHFOutput";
			this.txtUHFOutput.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
			this.txtUHFOutput.Size = new System.Drawing.Size(480, 272);
			this.txtUHFOutput.TabIndex = 5;
			this.txtUHFOutput.Text = "";
			// 
			// buttonShutdownUHF
			// 
			this.buttonShutdownUHF.Location = new System.Drawing.Point(184, 24);
			this.buttonShutdownUHF.Name = "buttonShutdownUHF";
			this.buttonShutdownUHF.Size = new System.Drawing.Size(152, 23);
			this.buttonShutdownUHF.TabIndex = 4;
			this.buttonShutdownUHF.Text = "Shutdown";
			this.buttonShutdownUHF.Click += new System.EventHandler(this.buttonShutdownUHF_Click);
			// 
			// buttonGetMemoryBank
			// 
			this.buttonGetMemoryBank.Location = new System.Drawing.Point(12, 184);
			this.buttonGetMemoryBank.Name = "buttonGetMemoryBank";
			this.buttonGetMemoryBank.Size = new System.Drawing.Size(152, 23);
			this.buttonGetMemoryBank.TabIndex = 3;
			this.buttonGetMemoryBank.Text = "Get Memory Bank";
			this.buttonGetMemoryBank.Click += new System.EventHandler(this.buttonGetMemoryBank_Click);
			// 
			// buttonGetTID
			// 
			this.buttonGetTID.Location = new System.Drawing.Point(12, 82);
			this.buttonGetTID.Name = "buttonGetTID";
			this.buttonGetTID.Size = new System.Drawing.Size(152, 23);
			this.buttonGetTID.TabIndex = 2;
			this.buttonGetTID.Text = "Get Tag ID";
			this.buttonGetTID.Click += new System.EventHandler(this.buttonGetTID_Click);
			// 
			// buttonGetEPC
			// 
			this.buttonGetEPC.Location = new System.Drawing.Point(12, 53);
			this.buttonGetEPC.Name = "buttonGetEPC";
			this.buttonGetEPC.Size = new System.Drawing.Size(152, 23);
			this.buttonGetEPC.TabIndex = 1;
			this.buttonGetEPC.Text = "Get EPC";
			this.buttonGetEPC.Click += new System.EventHandler(this.buttonGetEPC_Click);
			// 
			// buttonInitUHF
			// 
			this.buttonInitUHF.Location = new System.Drawing.Point(12, 24);
			this.buttonInitUHF.Name = "buttonInitUHF";
			this.buttonInitUHF.Size = new System.Drawing.Size(152, 23);
			this.buttonInitUHF.TabIndex = 0;
			this.buttonInitUHF.Text = "Initialise";
			this.buttonInitUHF.Click += new System.EventHandler(this.buttonInitUHF_Click);
			// 
            // VisibleImage
			// 
            this.VisibleImage.Location = new System.Drawing.Point(184, 8);
            this.VisibleImage.Name = "VisibleImage";
            this.VisibleImage.Size = new System.Drawing.Size(576, 288);
            this.VisibleImage.SizeMode = PictureBoxSizeMode.StretchImage;
            this.VisibleImage.TabIndex = 11;
            this.VisibleImage.TabStop = false;
			AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			ClientSize = new System.Drawing.Size(776, 398);
			this.Controls.Add(this.tabControlMain);
			this.Name = "MainForm";
			this.Text = "PELDERIO Page Reader Low Level Example - .NET";
			this.tabControlMain.ResumeLayout(false);
			this.tabPageDocRead.ResumeLayout(false);
			this.tabPageUHF.ResumeLayout(false);
			((System.ComponentModel.ISupportInitialize)(this.numudUHFOffset)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.numudUHFLength)).EndInit();
			this.ResumeLayout(false);

		}

        /// <summary>
        /// Windows Forms needs a single-threaded apartment on its UI thread.
        /// </summary>
        [STAThread]
		static void Main() 
		{
			// Runs the message loop on this thread, which is also the thread that owns
			// _threadHelperControl and so the one every marshalled callback lands on.
			Application.Run(new MainForm());
		}
/*
 * Below is low level example code for Doc Read
 */
		private void EnableControls(bool aEnable)
		{
			// Greys out or restores every button on both tabs together. Both initialise handlers
			// turn them off while their module calls run and turn them back on afterwards, whether
			// initialisation succeeded or not.
			Initialise.Enabled       = aEnable;
			ReadDocument.Enabled     = aEnable;
			Shutdown.Enabled         = aEnable;
			buttonInitUHF.Enabled    = aEnable;
			buttonGetEPC.Enabled	 = aEnable;
			buttonGetTID.Enabled	 = aEnable;
			buttonGetTagsInField.Enabled    = aEnable;
			buttonGetMemoryFromMap.Enabled = aEnable;
			buttonGetMemoryBank.Enabled = aEnable;
			buttonShutdownUHF.Enabled   = aEnable;
		}

		// Common step for both Doc Read and UHF examples.
        private ErrorCode InitialiseErrorHandlerAndLogging()
        {
            // A call after a successful first run does nothing and returns NO_ERROR_OCCURRED.
            ErrorCode ec = ErrorCode.NO_ERROR_OCCURRED;

            if (!this.prLoggingInitialised)
            {
                // Each step runs only if the one before succeeded. The flag is set only when
                // all steps succeed, so after a failure the next click repeats every step,
                // including InitialiseLogging.
                ec = TORRADOR.Readers.Modules.Reader.InitialiseLogging(true, 5, -1, "LowLevelExample.Net.log");
                if (ec == ErrorCode.NO_ERROR_OCCURRED)
                {
                    // We also need to set these before calling initialise of the modules
                    ec = Reader.LoadSettings(out this.puSettings);
                }
                if (ec == ErrorCode.NO_ERROR_OCCURRED)
                {
                    // Set the error handler
                    Reader.SetErrorHandler(new ErrorDelegate(this.ErrorThreadHelperCallback), IntPtr.Zero);
                    this.prLoggingInitialised = true;
                }
            }

            // Returns the code of the first step that failed, or NO_ERROR_OCCURRED when all steps
            // passed or the steps had already run.
            return ec;
        }



        private void Initialise_Click(object sender, System.EventArgs e)
        {
            this.EnableControls(false);

            // This loads puSettings, which every module call below reads, so it must come first.
            // Each step runs only if the one before succeeded.
            ErrorCode ec = this.InitialiseErrorHandlerAndLogging();

            // Initialise the camera
            if (ec == ErrorCode.NO_ERROR_OCCURRED)
                ec = Camera.Initialise(ref this.puSettings.puCameraSettings, this.puSettings.puReaderDir, false);

            // Initialise signals module
            if (ec == ErrorCode.NO_ERROR_OCCURRED)
                ec = Signals.Initialise(this.puSettings.puReaderDir, this.puSettings.puCfgDir);

            // This module handles everything to do with the images after they're acquired
            if (ec == ErrorCode.NO_ERROR_OCCURRED)
                ec = Imaging.Initialise(ref this.puSettings.puCameraSettings, this.puSettings.puReaderDir, ref this.puSettings.puDirtDetectSettings);


            // ec holds the code of whichever step failed first, since later steps are skipped, and
            // that is the code shown. READY sounds only when all three modules came up.
            if (ec == ErrorCode.NO_ERROR_OCCURRED)
                Signals.SignalEvent(this.puSettings.puSoundSettings, Signal.READY);
            else
                System.Windows.Forms.MessageBox.Show("Unable to initialise - ErrorCode [" + ec + "]", "Error", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);

            this.EnableControls(true);
        }

        private void Shutdown_Click(object sender, System.EventArgs e)
        {
            // DONE is signalled before Signals.Shutdown, while the signals module can still play
            // it. The modules then close in the reverse of their initialisation order, with
            // logging last.
            Signals.SignalEvent(this.puSettings.puSoundSettings, Signal.DONE);
            Imaging.Shutdown();
            Signals.Shutdown();
            Camera.Shutdown();
            Reader.ShutdownLogging();
            // Clearing the flag makes the next Initialise on either tab reload the settings and
            // install the error handler again. The UHF module is not shut down by this handler.
            this.prLoggingInitialised = false;
        }

		/// <summary>
		/// Starts the read chain by detecting the document. DocDetectCallback fills both event
		/// delegate slots and acts only on EventCode.COMPLETE, so nothing further happens unless
		/// detection completes.
		/// </summary>
		private void ReadDocument_Click(object sender, System.EventArgs e)
		{
            // Detect a document's position
            Camera.DetectDocument(false, // false = synchronous
                                  false, 
                                  false, // don't abandon acquimng images but do accept the determined position...
                                  ref this.puDocPosition, // ...and tell us where this is
                                  ref this.puSettings.puCameraSettings,
                                  ref this.puSettings.puOcrUserSettings,
                                  ref this.puSettings.puDocDetectSettings,
                                  new EventDelegate(this.DocDetectCallback),
                                  new EventDelegate(this.DocDetectCallback),
                                  null,
                                  IntPtr.Zero,
                                  null,
                                  ref this.puSettings.puDocumentPositionSettings,
                                  ref this.puSettings.puImageSettings,
                                  0);
		}

/*
 * Below is low level example code for UHF
 */

		private void buttonInitUHF_Click(object sender, System.EventArgs e)
		{
			// Same first step as the Doc Read tab, so the settings, including puUHFSettings, are
			// loaded even if only the UHF tab is used.
			EnableControls(false);
			ErrorCode ec = this.InitialiseErrorHandlerAndLogging();
			if (ec == ErrorCode.NO_ERROR_OCCURRED)
			{
				this.txtUHFOutput.Text = this.txtUHFOutput.Text + "Initialising UHF...\r\n";
				// The progress line is appended before this call, so it stays in the log even when
				// initialisation then fails and the error box is shown instead of the success
				// line.
				ec = TORRADOR.Readers.Modules.UHF.Initialise(ref this.puSettings.puUHFSettings);
			}
			if (ec != ErrorCode.NO_ERROR_OCCURRED)
			{
				System.Windows.Forms.MessageBox.Show("Unable to initialise - ErrorCode [" + ec + "]", "Error", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
			}
			else 
			{
				this.txtUHFOutput.Text = this.txtUHFOutput.Text + "Initialise success\r\n";
			}
			EnableControls(true);
		}

		private void buttonShutdownUHF_Click(object sender, System.EventArgs e)
		{
			// When UHF is not initialised the click does nothing: no message and no output line.
			if (TORRADOR.Readers.Modules.UHF.IsInitialised())
			{
				ErrorCode ec = TORRADOR.Readers.Modules.UHF.Shutdown();
				if (ec != ErrorCode.NO_ERROR_OCCURRED)
				{
					System.Windows.Forms.MessageBox.Show("Unable to shutdown - ErrorCode [" + ec + "]", "Error", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
				} 
				else 
				{
					this.txtUHFOutput.Text = this.txtUHFOutput.Text + "Shutdown success\r\n";
				}
			}
		}

		private void buttonGetEPC_Click(object sender, System.EventArgs e)
		{
			// An error code only means the command was not queued. The data arrives later through
			// DataCallbackThreadHelper, tagged with SEQ_NO_UHF_GETEPC.
			ErrorCode ec = TORRADOR.Readers.Modules.UHF.GetEPC(
				false, // asynchronous
				new DataDelegate(this.DataCallbackThreadHelper),
				IntPtr.Zero,
				SEQ_NO_UHF_GETEPC,
                null,
                new EventDelegate(this.EventCallbackThreadHelper)
				);
			// Success means only that the command was queued; the EPC line appears later, when
			// DataCallback runs.
			if (ec != ErrorCode.NO_ERROR_OCCURRED)
			{
				System.Windows.Forms.MessageBox.Show("Unable to queue GetEPC command - ErrorCode [" + ec + "]", "Error", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
			}
			else 
			{
				this.txtUHFOutput.Text = this.txtUHFOutput.Text + "GetEPC command queued\r\n";
			}
		}

		// Thread helper for data callback
		private void DataCallbackThreadHelper(IntPtr aParam, Int32 aSequenceNum, DataFormat aDataType, Int32 aDataLen, IntPtr aDataPtr)
		{
			// Invoke blocks this thread until DataCallback has finished on the UI thread, so the
			// bytes at aDataPtr are copied before this callback returns to the library.
			if (this._threadHelperControl.InvokeRequired)
				this._threadHelperControl.Invoke(new DataDelegate(this.DataCallback), new object[] {aParam, aSequenceNum, aDataType, aDataLen, aDataPtr});
			else
				this.DataCallback(aParam, aSequenceNum, aDataType, aDataLen, aDataPtr);
		}

		// Data callback
		private void DataCallback(System.IntPtr aParam, Int32 aSequenceNum, DataFormat aDataType, Int32 aDataLen, System.IntPtr aDataPtr)
		{
			// Rejects a null pointer or zero length before the switch. The checks inside each case
			// differ from this one only for a negative length, which passes here and then appends
			// nothing.
			if ((aDataPtr == IntPtr.Zero) || (aDataLen == 0))
			{
				this.txtUHFOutput.Text = this.txtUHFOutput.Text + "No data received\r\n";
				return;
			}
			// A sequence number that matches no case falls through the switch and adds nothing to
			// the output.
			switch (aSequenceNum) 
			{
				case SEQ_NO_UHF_GETEPC:
				{
					if ((aDataPtr != IntPtr.Zero) && (aDataLen > 0))
					{
						// Copies the bytes out of unmanaged memory into a managed array before
						// formatting; for example, the bytes 0x30 and 0x08 are shown as "EPC Data:
						// 30 08".
						byte[] dataBuffer = new byte[aDataLen];
						System.Runtime.InteropServices.Marshal.Copy(aDataPtr, dataBuffer, 0, aDataLen);
						this.txtUHFOutput.Text = this.txtUHFOutput.Text +	"EPC Data: " + this.ConvertBufferToHex(dataBuffer) + "\r\n";
					}
				}
					break;
				case SEQ_NO_UHF_GETTID:
				{
					if ((aDataPtr != IntPtr.Zero) && (aDataLen > 0))
					{
						// Only receipt is reported; the tag ID bytes are neither copied nor shown.
						this.txtUHFOutput.Text = this.txtUHFOutput.Text +	"TagID Data received \r\n";
					}
				}
					break;
				case SEQ_NO_UHF_GETMEM:
				{
					if ((aDataPtr != IntPtr.Zero) && (aDataLen > 0))
					{
						// As with the tag ID, only receipt is logged; the memory bank bytes are
						// not read.
						this.txtUHFOutput.Text = this.txtUHFOutput.Text +	"UHFTagMemoryData received from GetMemoryBankData \r\n";
					}
				}
					break;
				case SEQ_NO_UHF_GETTAGSINFIELD:
				{
					if ((aDataPtr != IntPtr.Zero) && (aDataLen > 0))
					{
						byte[] dataBuffer = new byte[aDataLen];
						System.Runtime.InteropServices.Marshal.Copy(aDataPtr, dataBuffer, 0, aDataLen);
						// Shows the raw reply bytes in hex, in the same format as the EPC case.
						this.txtUHFOutput.Text = this.txtUHFOutput.Text +	"Tag found: " + this.ConvertBufferToHex(dataBuffer) + "\r\n";
					}
				}
					break;
				case SEQ_NO_UHF_GETTAGMEMFROMAMP:
				{
					if ((aDataPtr != IntPtr.Zero) && (aDataLen > 0))
					{
						// Only receipt is logged here as well; the map data is not read.
						this.txtUHFOutput.Text = this.txtUHFOutput.Text +	"UHFTagMemoryData received from GetTagMemoryFromMap \r\n";
					}
				}
					break;
			}
		}

		// Thread helper for event callback
		private void EventCallbackThreadHelper(IntPtr aParam, EventCode aEventType)
		{
			// Same marshalling as DataCallbackThreadHelper, used for the event delegate given to
			// each UHF command. EventCallback has an empty body, so these events arrive and are
			// dropped.
			if (this._threadHelperControl.InvokeRequired)
				this._threadHelperControl.Invoke(new EventDelegate(this.EventCallback), new object[] {aParam, aEventType});
			else
				this.EventCallback(aParam, aEventType);
		}

		// Event callback
		private void EventCallback(System.IntPtr aParam, EventCode aEventType)
		{
		}

		private string ConvertBufferToHex(byte[] aBuffer)
		{
			// Builds uppercase hex with two characters per byte and a space between bytes.
			int len = aBuffer.GetLength(0);
			string returnStr = "";
			byte[] convArray = new byte[2];
			for (int lp = 0; lp < len; lp++)
			{
				// Splits each byte into its high and low nibble, each in the range 0 to 15.
				convArray[0] = (byte)(aBuffer[lp] >> 4);
				convArray[1] = (byte)(aBuffer[lp] & 0x0F);
				// Values 0 to 9 add 0x30 to reach ASCII '0' to '9', and 10 to 15 add 0x37 to reach
				// 'A' to 'F'. For example, 0xAB gives the nibbles 10 and 11, which become 0x41 and
				// 0x42, that is "AB".
				if (convArray[0] > 9)
				{
					convArray[0] = (byte)(convArray[0] + 0x37);
				}
				else
				{
					convArray[0] = (byte)(convArray[0] + 0x30);
				}
				if (convArray[1] > 9)
				{
					convArray[1] = (byte)(convArray[1] + 0x37);
				}
				else
				{
					convArray[1] = (byte)(convArray[1] + 0x30);
				}
				// The space goes only between bytes, so an empty buffer returns "" and the bytes
				// 0x0F and 0xA0 return "0F A0".
				if (returnStr.Length > 0)
				{
					returnStr = returnStr + " ";
				}
				returnStr = returnStr + ASCIIEncoding.ASCII.GetString(convArray, 0, 2);
			}
			return returnStr;
		}

		private void buttonGetTID_Click(object sender, System.EventArgs e)
		{
			byte[] p_tag_id = null;
			ErrorCode ec = TORRADOR.Readers.Modules.UHF.GetTagID(
				false, // asynchronous
				new DataDelegate(this.DataCallbackThreadHelper),
				IntPtr.Zero,
				SEQ_NO_UHF_GETTID,
                null,
                new EventDelegate(this.EventCallbackThreadHelper),
                p_tag_id
				);
			if (ec != ErrorCode.NO_ERROR_OCCURRED)
			{
				System.Windows.Forms.MessageBox.Show("Unable to queue GetTID command - ErrorCode [" + ec + "]", "Error", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
			}
			else 
			{
				this.txtUHFOutput.Text = this.txtUHFOutput.Text + "GetTID command queued\r\n";
			}
		}

		private void buttonGetMemoryBank_Click(object sender, System.EventArgs e)
		{
			byte[] p_tag_id = null;
			// The memory bank comes from the list's index (0 to 3), and the offset and length come
			// from the up-down controls, with their decimal values cast to uint.
			ErrorCode ec = TORRADOR.Readers.Modules.UHF.GetMemoryBankData(
				false, // asynchronous
				(TORRADOR.Readers.Modules.UHF.MemoryBank)this.comboUHFMemoryBank.SelectedIndex,
				(uint)this.numudUHFOffset.Value,
				(uint)this.numudUHFLength.Value,
				new DataDelegate(this.DataCallbackThreadHelper),
				IntPtr.Zero,
				SEQ_NO_UHF_GETMEM,
                null,
                new EventDelegate(this.EventCallbackThreadHelper),
                p_tag_id
				);
			if (ec != ErrorCode.NO_ERROR_OCCURRED)
			{
				System.Windows.Forms.MessageBox.Show("Unable to queue GetMemoryBankData command - ErrorCode [" + ec + "]", "Error", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
			}
			else 
			{
				this.txtUHFOutput.Text = this.txtUHFOutput.Text + "GetMemoryBank command queued\r\n";
			}
		}

		private void buttonGetTagsInField_Click(object sender, System.EventArgs e)
		{
			ErrorCode ec = TORRADOR.Readers.Modules.UHF.GetTagsInField(
				false, // asynchronous
				new DataDelegate(this.DataCallbackThreadHelper),
				IntPtr.Zero,
				SEQ_NO_UHF_GETTAGSINFIELD,
                null,
                new EventDelegate(this.EventCallbackThreadHelper)
				);
			if (ec != ErrorCode.NO_ERROR_OCCURRED)
			{
				System.Windows.Forms.MessageBox.Show("Unable to queue GetTagsInField command - ErrorCode [" + ec + "]", "Error", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
			}
			else 
			{
				this.txtUHFOutput.Text = this.txtUHFOutput.Text + "GetTagsInField command queued\r\n";
			}
		}

		private void buttonGetMemoryFromMap_Click(object sender, System.EventArgs e)
		{
			byte[] p_tag_id = null;
			ErrorCode ec = TORRADOR.Readers.Modules.UHF.GetTagMemoryFromMap(
				false, // asynchronous
                p_tag_id,
				new DataDelegate(this.DataCallbackThreadHelper),
				IntPtr.Zero,
				SEQ_NO_UHF_GETTAGMEMFROMAMP,
                null,
                new EventDelegate(this.EventCallbackThreadHelper)
				);
			if (ec != ErrorCode.NO_ERROR_OCCURRED)
			{
				System.Windows.Forms.MessageBox.Show("Unable to queue GetTagMemoryFromMap command - ErrorCode [" + ec + "]", "Error", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
			}
			else 
			{
				this.txtUHFOutput.Text = this.txtUHFOutput.Text + "GetTagMemoryFromMap command queued\r\n";
			}
		}

        /*
         * Below is low level example code for handling snapshots
         */

        private void DocDetectCallback(System.IntPtr aParam, EventCode aEventType)
        {
            // Event codes other than COMPLETE are ignored. Any exception from the snapshot calls
            // is shown in a message box and is not passed back to the caller.
            try
            {
                // Check to see if the document detection process succeeded
                if (aEventType == EventCode.COMPLETE)
                {
                    //  Take a codeline snapshot
                    int seqNo = 24;
                    // The first snapshot uses sequence 24, both as its own sequence and as the
                    // post-process sequence. PostProcessCallback's onlyCodeSeqNo must hold the
                    // same value for ReadCodeline to run.
                    Camera.TakeSnapshot(
                        false,
                        seqNo,
                        15,
                        ref this.puSettings.puCameraSettings.ir,
                        ref this.puSettings.puCameraSettings,
                        new DataDelegate(this.TakeSnapshotCallback),
                        IntPtr.Zero,
                        seqNo,
                        null);

                    // Take a visible image
                    seqNo = (int)SnapshotSequence.SNAP_VIS_TRUECOLOR;
                    // The second snapshot is tagged SNAP_VIS_TRUECOLOR. TakeSnapshotCallback and
                    // PostProcessCallback compare against this value to choose visible processing
                    // and display.
                    Camera.TakeSnapshot(
                               false,     // synchronous
                               seqNo,     // sequence number
                               15,        // boxes filled in
                               ref this.puSettings.puCameraSettings.vis,
                               ref this.puSettings.puCameraSettings,
                               new DataDelegate(this.TakeSnapshotCallback),
                               IntPtr.Zero, // callback parameter
                               seqNo,       // post process sequence
                               null);       // wait handle
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        // Callback, to process image after snapshot
        private void TakeSnapshotCallback(System.IntPtr aParam, int aSequenceNum, DataFormat aDataType, Int32 aDataLength, IntPtr aDataPtr)
        {
            try
            {
                // Processing options
                bool visibleImage = false;                                                                                 // Is this a visible image
                // These defaults describe the snapshot taken with the ir settings; the block below
                // replaces them when the sequence marks the visible snapshot.
                int doubleLightNo = PostProcessOption.POSTPROCESS_NONE;                                                    // Double light filter type
                int matrix = this.puSettings.puCameraSettings.ir.cmatrix;                                                  // White-balance type
                int visibleSeqNo = (int)SnapshotSequence.SNAP_VIS_TRUECOLOR;                         // Decides what processing is used
                float gamma = 1.0f;                                                                              // The gamma to be applied to the visible image

                // Must be visible image
                if (aSequenceNum == visibleSeqNo)
                {
                    visibleImage = true;
                    doubleLightNo = PostProcessOption.POSTPROCESS_ENHANCE_SINGLE_SIDE;
                    matrix = this.puSettings.puCameraSettings.vis.cmatrix;
                    gamma = this.puSettings.puCameraSettings.vis.gamma;
                }

                // Image processing flags
                int options = 27;

                // options starts from a fixed set of flags. The white-balance flag is dropped when
                // the vis settings report hardware white balance, and because this check reads the
                // vis settings, it applies to the ir snapshot too.
                if (this.puSettings.puCameraSettings.vis.puHardwareWBG != 0) 
                {
                    options &= ~PostProcessOption.POSTPROCESS_WHITEBALANCE;
                }

                // Check for double light camera,
                if (aSequenceNum == visibleSeqNo && this.puSettings.puCameraSettings.puUseTrueColour)
                {
                    // Only the visible snapshot, and only when puUseTrueColour is set, swaps
                    // greyscale for colour with individual correction. The ir snapshot keeps the
                    // greyscale setting of the starting flags.
                    options |= PostProcessOption.POSTPROCESS_COLOUR | PostProcessOption.POSTPROCESS_INDIVIDUAL_CORRECTION;
                    options &= ~PostProcessOption.POSTPROCESS_GREYSCALE;
                }

                // We've got all the correct options now do the processing
                Imaging.PostProcessImage(false, // synchronous
                                         aDataPtr,
                                         aSequenceNum,
                                         15, // boxes filled in
                                         visibleImage,
                                         options,
                                         doubleLightNo,
                                         matrix,
                                         gamma,
                                         ref this.puSettings.puCameraSettings,
                                         ref this.puSettings.puDocDetectSettings,
                                         ref this.puDocPosition,
                                         new DataDelegate(this.PostProcessThreadHelperCallback),
                                         IntPtr.Zero, // Callback parameter
                                         aSequenceNum,
                                         null,
                                         ref this.puSettings.puDocumentPositionSettings);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }


        // Thread helper.
        private void PostProcessThreadHelperCallback(System.IntPtr aParam, Int32 aSequenceNum, DataFormat aDataType, Int32 aDataLength, IntPtr aDataPtr)
        {
            // If required, invoke the callback on the UI thread.
            if (this._threadHelperControl.InvokeRequired)
            {
                // Invoke waits for PostProcessCallback, so the image display or ReadCodeline runs
                // on the UI thread before this library callback returns.
                this._threadHelperControl.Invoke(new DataDelegate(this.PostProcessCallback), new object[] { aParam, aSequenceNum, aDataType, aDataLength, aDataPtr });
                return;
            }

            this.PostProcessCallback(aParam, aSequenceNum, aDataType, aDataLength, aDataPtr);
        }


        // Post process callback.
        private void PostProcessCallback(System.IntPtr aParam, Int32 aSequenceNum, DataFormat aDataType, Int32 aDataLength, IntPtr aDataPtr)
        {
            try
            {
                // Display the visible image
                int visSeqNo = (int)SnapshotSequence.SNAP_VIS_TRUECOLOR;
                if (aSequenceNum == visSeqNo)
                {
                    // The visible image is only displayed; it never reaches ReadCodeline.
                    DisplayVisibleImageCallback(aParam, aSequenceNum, aDataType, aDataLength, aDataPtr);
                }

                // Check if image was taken for codeline read
                int onlyCodeSeqNo = 24;
                // Must equal the sequence number given to the first snapshot in DocDetectCallback,
                // or the codeline is never read.
                if (aSequenceNum == onlyCodeSeqNo)
                {
                    // Read the codeline
                    Imaging.ReadCodeline(false, // synchronous
                                         aDataPtr,
                                         false,
                                         ref this.puSettings.puOcrSettings,
                                         ref this.puSettings.puOcrUserSettings,
                                         ref this.puDocPosition,
                                         ref this.puTooLight,
                                         ref this.puUpsideDown,
                                         ref this.puThresholdUsed,
                                         new DataDelegate(this.OCRThreadHelperCallback),
                                         IntPtr.Zero, // Callback parameter
                                         0,
                                         null,
                                         ref this.puSettings.puImageSettings,
                                         ref this.puSettings.puDocumentPositionSettings,
                                         ref this.puDirtPosition);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }


        // Display image.
        private void DisplayVisibleImageCallback(System.IntPtr aParam, Int32 aSequenceNum, DataFormat aDataType, Int32 aDataLength, IntPtr aDataPtr)
        {
            try
            {
                // Each read replaces the image shown in the picture box, and frees the one before.
                Bitmap image = Imaging.PtrToBitmap(aDataPtr);
                // On the first read the picture box has no image yet, so there is nothing to
                // dispose.
                if (this.VisibleImage.Image != null)
                    this.VisibleImage.Image.Dispose();
                this.VisibleImage.Image = image;
            }

            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        // Thread helper.
        private void OCRThreadHelperCallback(System.IntPtr aParam, Int32 aSequenceNum, DataFormat aDataType, Int32 aDataLength, IntPtr aDataPtr)
        {
            // If required, invoke the callback on the UI thread.
            if (this._threadHelperControl.InvokeRequired)
            {
                this._threadHelperControl.Invoke(new DataDelegate(this.OCRCallback), new object[] { aParam, aSequenceNum, aDataType, aDataLength, aDataPtr });
                return;
            }

            this.OCRCallback(aParam, aSequenceNum, aDataType, aDataLength, aDataPtr);
        }

        // OCR callback.
        private void OCRCallback(System.IntPtr aParam, Int32 aSequenceNum, DataFormat aDataType, Int32 aDataLength, IntPtr aDataPtr)
        {
            try
            {
                // A zero or negative length clears the label, so the previous document's codeline
                // does not stay on screen.
                if (aDataLength > 0)
                {
                    byte[] aBuffer = new byte[aDataLength];
                    System.Runtime.InteropServices.Marshal.Copy(aDataPtr, aBuffer, 0, aDataLength);
                    ASCIIEncoding enc = new ASCIIEncoding();
                    String codeline = enc.GetString(aBuffer);
                    // Carriage returns become line feeds so that the label breaks lines; for
                    // example, "AB\r\nCD" becomes "AB\n\nCD", which adds a blank line.
                    this.Codeline.Text = codeline.Replace('\r', '\n');
                }
                else
                {
                    this.Codeline.Text = "";
                }
            }

            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

		// Thread helper for error callback
		private void ErrorThreadHelperCallback(ErrorCode aErrorCode, string aErrorMessage)
		{
			// Installed through Reader.SetErrorHandler, so module errors raised on any thread
			// reach ErrorCallback on the UI thread.
			if (this._threadHelperControl.InvokeRequired)
				this._threadHelperControl.Invoke(new ErrorDelegate(this.ErrorCallback), new object[] {aErrorCode, aErrorMessage});
			else
				this.ErrorCallback(aErrorCode, aErrorMessage);
		}

		// Error callback
		private void ErrorCallback(ErrorCode aErrorCode, string aErrorMessage)
		{
            // Shows only the message text; the error code itself is not displayed.
            MessageBox.Show(aErrorMessage, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
		}
}
}
