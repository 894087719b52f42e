/*
 * Forwards progress reporting for a multi-step job to a SupportFrame panel, which owns the actual
 * progress bar. The constructor sizes the panel for the step count. Configure records the current
 * step number, which the later status updates report. Complete, Reset and the cancel prompt pass
 * straight through. Before any Configure call, the step is 1.
 */
using System;
using System.Windows.Forms;

namespace Valrolio
{
    class GuiProgressDialog : IProgressDialog
    {
        private SupportFrame mSupportPanel;
        private long mMaximum = 1;
        private int mCurrentStep = 1;
        private int mTotalStepCount = 1;

        public GuiProgressDialog(SupportFrame supportPanel, int numSteps)
        {
            mSupportPanel = supportPanel;
            mTotalStepCount = numSteps;
            Initialize();
        }

        public void Initialize()
        {
            mSupportPanel.initializeProgressBar(mTotalStepCount);
        }

        /// <summary>
        /// For example, Configure(2, 5000000000) records step 2 and sets the panel maximum to
        /// Int32.MaxValue.
        /// </summary>
        public void Configure(int step, long maxProgressValue)
        {
            mCurrentStep = step;

            // ProgressBar.Maximum is a 32-bit int, so it won't
            // accept longs greater than Int32.Max.
            if (maxProgressValue > Int32.MaxValue)
                maxProgressValue = Int32.MaxValue;

            // mMaximum only ever grows, but the panel still gets this call's value even when it is
            // smaller.
            if (maxProgressValue > mMaximum)
                mMaximum = maxProgressValue;

            // Update progresss bar
            mSupportPanel.setMaxProgressBar((int)maxProgressValue);
        }

        public void UpdateSystemInfoGatheringStatus()
        {
            mSupportPanel.UpdateSystemInfoGatheringStatus(mCurrentStep);
        }

        public void UpdateFileZippingStatus(long successCount, long totalFileCount)
        {
            //Update progress bar
            mSupportPanel.UpdateFileZippingStatus(mCurrentStep, successCount, totalFileCount);
        }

        public void Complete()
        {
            mSupportPanel.setProgressCompleted();
        }

        public void Reset()
        {
            mSupportPanel.ResetProgressDialog();
        }

        public bool CancelProcessingDialog()
        {
            return mSupportPanel.presentCancelDialog();
        }
    }
}
