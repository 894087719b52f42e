/*
 * A Windows Forms panel that builds a support bundle on a background thread and shows its
 * progress. A button click starts CreateSupportFile on a new thread, which drives a
 * GenerateSupportLog through a progress dialog. The public progress methods post their UI changes
 * to the main thread through GUIUtility, so the worker can call them. The button caption doubles
 * as its mode: clicking while it shows the Cancel text calls Cancel, which asks the log for
 * permission, halts it, and waits for the thread. mSupportLog and mCreatingSupportFile are shared
 * between the UI thread and the worker.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Management;
using System.Threading;
using System.Windows.Forms;
using System.Diagnostics;

namespace Valrolio
{
public class SupportFrame : UserControl
{
	#region Public Methods

	/// <summary>
	/// Only the link text found inside the full label text becomes clickable. If that text is not
	/// found, the label's default link area stays in place.
	/// </summary>
	public SupportFrame()
	{
		InitializeComponent();

		createSupportFileButton.Text = Properties.Resources.SupportCreateSupportFileButtonCreate;

		instructionsLabel.Text = Properties.Resources.SupportInstructionsLabel;

		supportLinkLabel.Text = Properties.Resources.SupportLinkLabelText;

		int i = Properties.Resources.SupportLinkLabelText.IndexOf(Properties.Resources.SupportLinkLabelLinkText);

		if (i >= 0)
		{
			supportLinkLabel.LinkArea = new LinkArea(i, Properties.Resources.SupportLinkLabelLinkText.Length);
		}

		// Make sure the link is centered
		supportLinkLabel.Location = new Point(this.Width / 2 - supportLinkLabel.Width / 2, supportLinkLabel.Location.Y);

		mTotalStepCount = GenerateSupportLog.GetNumSteps();
	}

	/// <summary>
	/// When hasGui is false, no controls are created. Even when it is true, texts, link area and
	/// mTotalStepCount keep their defaults, unlike the parameterless constructor.
	/// </summary>
	public SupportFrame(bool hasGui)
	{
		HasGui = hasGui;
		if (HasGui)
		{
			InitializeComponent();
		}
	}

	public bool HasGui { get; set; }
	#endregion

	#region Private and Protected Members

	#region Private Members

	bool mCreatingSupportFile = false;
	readonly object mSupportFileLock = new object();
	readonly object mProcessingLock = new object();

	int mTotalStepCount = 1; // To avoid div by zero crashes

	Thread mProcessingThread = null;
	GenerateSupportLog mSupportLog = null;

	/// <summary>
	/// Asks the log to halt, waits up to 2000 ms for the thread, and aborts it if it is still
	/// alive.
	/// </summary>
	private void StopProcessingThread()
	{
		// Read once: the worker's finally block may set mSupportLog to null at any time.
		GenerateSupportLog supportLog = mSupportLog;
		if (supportLog != null)
		{
			supportLog.HaltProcessing();
		}

		if (mProcessingThread != null && mProcessingThread.IsAlive)
		{
			mProcessingThread.Join(2000);

			if (mProcessingThread.IsAlive)
			{
				mProcessingThread.Abort();
			}
		}
	}

	/// <summary>
	/// Runs on the worker thread. Exceptions, including those caused by a cancel, are only logged.
	/// The finally block always runs cleanup and clears both shared fields, which allows a new
	/// bundle to be started.
	/// </summary>
	internal void CreateSupportFile()
	{
		// We looks at the progress dialog both concurrently and the main GUI thread.

		GuiProgressDialog progressDialog = new GuiProgressDialog(this, mTotalStepCount);
		mSupportLog = new GenerateSupportLog(progressDialog);
		mSupportLog.HasGui = HasGui;

		try
		{
			mSupportLog.CreateSupportFile();
		}
		catch (Exception exception)
		{
			Valrolio.Log.Info(
				"Generation of support bundle was interrupted, possibly due to a Cancel.  Message:" +
				exception.Message);
		}
		finally
		{
			mSupportLog.PerformCleanup();

			mCreatingSupportFile = false;
			mSupportLog = null;
		}
	}

	private void setProgressCancelling()
	{
		GUIUtility.CallDelegateOnMainThread(this, delegate()
		{
			// Disable all the buttons in the dialog so that the user knows something's happening.
			createSupportFileButton.Enabled = false;
			progressLabel.Text = Properties.Resources.Cancelling;
		});
	}

	#endregion

	#region Protected Members

	/// <summary>
	/// Stores the total used in the "step n of total" labels; each control's update is posted to
	/// the main thread separately.
	/// </summary>
	public void initializeProgressBar(int totalStepCount)
	{
		mTotalStepCount = totalStepCount;

		GUIUtility.CallDelegateOnMainThread(progressBar, delegate()
		{
			progressBar.Minimum = 0;
			progressBar.Value = 0;
			progressBar.Visible = true;
		});

		GUIUtility.CallDelegateOnMainThread(progressLabel, delegate()
		{
			progressLabel.Text = Properties.Resources.PleaseWait;
			progressLabel.Visible = true;
		});
	}

	public void setMaxProgressBar(int max)
	{
		GUIUtility.CallDelegateOnMainThread(this, delegate()
		{
			progressBar.Maximum = max;	
		});
	}


	/// <summary>
	/// Each status call advances the bar by exactly one. The bar reaches its end only if the
	/// Maximum from setMaxProgressBar matches the number of calls, or once setProgressCompleted
	/// runs.
	/// </summary>
	public void UpdateSystemInfoGatheringStatus(int step)
	{
		GUIUtility.CallDelegateOnMainThread(this, delegate()
		{
			progressBar.Increment(1);

			progressLabel.Text = string.Format(Properties.Resources.StepStatus, step, mTotalStepCount) + " " +
								 Properties.Resources.SupportGatheringSystemInfo;
		});
	}


	public void UpdateFileZippingStatus(int step, long successCount, long totalFileCount)
	{
		GUIUtility.CallDelegateOnMainThread(this, delegate()
		{
			progressBar.Increment(1);

			progressLabel.Text = string.Format(Properties.Resources.StepStatus, step, mTotalStepCount) + " " +
								 string.Format(Properties.Resources.SupportZippedStatus,
											   successCount,
											   totalFileCount);
		});
	}

	/// <summary>
	/// Fills the bar by adding the remaining distance; for example, Maximum 10 and Value 7 gives
	/// Increment(3).
	/// </summary>
	public void setProgressCompleted()
	{
		GUIUtility.CallDelegateOnMainThread(this, delegate()
		{
			progressBar.Increment(progressBar.Maximum - progressBar.Value);
		});
	}

	public void ResetProgressDialog()
	{
		GUIUtility.CallDelegateOnMainThread(this, delegate()
		{
			progressLabel.Visible = false;
			progressLabel.Text = "";
			progressBar.Value = 0;
			progressBar.Visible = false;
			createSupportFileButton.Text = Properties.Resources.SupportCreateSupportFileButtonCreate;
			createSupportFileButton.Enabled = true;
			createSupportFileButton.Focus();
		});
	}

	/// <summary>
	/// The caption comparison chooses between create and cancel. mCreatingSupportFile also blocks a
	/// second start while an earlier worker is still finishing.
	/// </summary>
	private void createSupportFileButton_Click(object sender, EventArgs ev)
	{
		if (createSupportFileButton.Text == Properties.Resources.SupportCreateSupportFileButtonCreate)
		{
			if (!mCreatingSupportFile)
			{
				// Halt and processing thread that is running before starting a new one
				StopProcessingThread();
				createSupportFileButton.Text = Properties.Resources.SupportCreateSupportFileButtonCancel;
				mCreatingSupportFile = true;
				mProcessingThread = new Thread(CreateSupportFile);
				mProcessingThread.Start();
			}
		}
		else
		{
			Cancel();
		}
	}

	public bool presentCancelDialog()
	{
		return DialogResult.Yes == MessageBox.Show(this,
				Properties.Resources.SupportExitWarningMessage,
				Properties.Resources.SupportExitWarningTitle,
				MessageBoxButtons.YesNo,
				MessageBoxIcon.Warning,
				MessageBoxDefaultButton.Button2);
	}

	/// <summary>
	/// Returns true when nothing is running or the cancel was accepted, and false when the log
	/// refuses the request.
	/// </summary>
	public bool Cancel()
	{
		// Read once: the worker's finally block may set mSupportLog to null at any time.
		GenerateSupportLog supportLog = mSupportLog;
		if (supportLog == null)
		{
			return true;
		}

		// Get permission from the support log first.  If we're already exiting,
		// it will fail and we'll be silent.

		if (supportLog.ProcessCancelRequest())
		{
			setProgressCancelling();

			StopProcessingThread();
			ResetProgressDialog();
			return true;
		}

		return false;
	}

	/// <summary>
	/// Opens the support URL from config by passing it to explorer.exe; a failure is logged, not
	/// shown to the user.
	/// </summary>
	private void supportLinkLabel_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
	{
		string url = Config.Instance.GetValue<string>(ConfigKey.SupportLink);
		try
		{
			Process.Start(new ProcessStartInfo("explorer.exe", url));
		}
		catch (Exception ex)
		{
			Log.Error("Error opening support link: " + url + ", error: " + ex.Message);
		}
	}
	#endregion

	#endregion

	#region Designer Members

	/// <summary> 
	/// Required designer variable.
	/// </summary>
	private IContainer components = null;

	/// <summary> 
	/// Clean up any resources being used.
	/// </summary>
	protected override void Dispose(bool disposing)
	{
		if (disposing && (components != null))
		{
			components.Dispose();
		}
		base.Dispose(disposing);
	}

	/// <summary> 
	/// Required method for Designer support - do not modify 
	/// the contents of this method with the code editor.
	/// </summary>
	private void InitializeComponent()
	{
		this.instructionsLabel = new System.Windows.Forms.Label();
		this.progressLabel = new System.Windows.Forms.Label();
		this.progressBar = new System.Windows.Forms.ProgressBar();
		this.createSupportFileButton = new System.Windows.Forms.Button();
		this.supportLinkLabel = new System.Windows.Forms.LinkLabel();
		this.SuspendLayout();
		// 
		// instructionsLabel
		// 
		this.instructionsLabel.BackColor = System.Drawing.Color.Transparent;
		this.instructionsLabel.Font = new System.Drawing.Font("Tahoma", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
		this.instructionsLabel.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
		this.instructionsLabel.Location = new System.Drawing.Point(3, 2);
		this.instructionsLabel.Name = "instructionsLabel";
		this.instructionsLabel.Size = new System.Drawing.Size(523, 57);
		this.instructionsLabel.TabIndex = 14;
		this.instructionsLabel.Text = "Click \'Create Support File\' to gather all logs and system information in to a sin" +
	"gle zip file to send to Valrolio support.";
		this.instructionsLabel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
		// 
		// progressLabel
		// 
		this.progressLabel.BackColor = System.Drawing.Color.Transparent;
		this.progressLabel.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
		this.progressLabel.Location = new System.Drawing.Point(-1, 90);
		this.progressLabel.Name = "progressLabel";
		this.progressLabel.Size = new System.Drawing.Size(527, 25);
		this.progressLabel.TabIndex = 15;
		this.progressLabel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
		this.progressLabel.Visible = false;
		// 
		// progressBar
		// 
		this.progressBar.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
		this.progressBar.Location = new System.Drawing.Point(2, 62);
		this.progressBar.Name = "progressBar";
		this.progressBar.Size = new System.Drawing.Size(524, 25);
		this.progressBar.Style = System.Windows.Forms.ProgressBarStyle.Continuous;
		this.progressBar.TabIndex = 12;
		this.progressBar.Visible = false;
		// 
		// createSupportFileButton
		// 
		this.createSupportFileButton.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
		this.createSupportFileButton.Font = new System.Drawing.Font("Tahoma", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
		this.createSupportFileButton.Location = new System.Drawing.Point(178, 118);
		this.createSupportFileButton.MaximumSize = new System.Drawing.Size(169, 36);
		this.createSupportFileButton.MinimumSize = new System.Drawing.Size(169, 36);
		this.createSupportFileButton.Name = "createSupportFileButton";
		this.createSupportFileButton.Size = new System.Drawing.Size(169, 36);
		this.createSupportFileButton.TabIndex = 11;
		this.createSupportFileButton.Text = "Create Support File";
		this.createSupportFileButton.UseVisualStyleBackColor = true;
		this.createSupportFileButton.Click += new System.EventHandler(this.createSupportFileButton_Click);
		// 
		// supportLinkLabel
		// 
		this.supportLinkLabel.AutoSize = true;
		this.supportLinkLabel.Font = new System.Drawing.Font("Tahoma", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
		this.supportLinkLabel.Location = new System.Drawing.Point(190, 157);
		this.supportLinkLabel.Name = "supportLinkLabel";
		this.supportLinkLabel.Size = new System.Drawing.Size(143, 14);
		this.supportLinkLabel.TabIndex = 16;
		this.supportLinkLabel.TabStop = true;
		this.supportLinkLabel.Text = "Go to Support Webpage";
		this.supportLinkLabel.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
		this.supportLinkLabel.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(supportLinkLabel_LinkClicked);
		// 
		// SupportFrame
		// 
		this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 14F);
		this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
		this.Controls.Add(this.supportLinkLabel);
		this.Controls.Add(this.instructionsLabel);
		this.Controls.Add(this.progressLabel);
		this.Controls.Add(this.progressBar);
		this.Controls.Add(this.createSupportFileButton);
		this.Font = new System.Drawing.Font("Tahoma", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
		this.Name = "SupportFrame";
		this.Size = new System.Drawing.Size(530, 424);
		this.ResumeLayout(false);
		this.PerformLayout();

	}
	#endregion

	#region Filed Windows Forms Info

	private Label instructionsLabel;
	private Label progressLabel;
	private ProgressBar progressBar;
	private Button createSupportFileButton;
	private LinkLabel supportLinkLabel;
	#endregion
}
}
