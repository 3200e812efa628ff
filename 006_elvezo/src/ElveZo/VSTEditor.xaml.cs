using System.Drawing;
using System.Windows.Forms;
using Un4seen.Bass;
using Un4seen.Bass.AddOn.Vst;

namespace ElveZo
{
    /// <summary>
    /// An editor for Steinberg VST plugins
    /// An author could use the editor only, if any editor method is implemented into the VST plugin, otherwise
    /// the editor container for the Plugin is useless.
    /// </summary>
    public class VSTEditor : System.Windows.Forms.Form
    {
        #region members
        //BASS effect handle
        private int m_vstHandle;

        /// <summary>
        /// Stays -1 until VSTInit stores the caller's index.
        /// </summary>
        private int m_vstIndex = -1;
        #endregion

        public bool VSTEditorEmbedded;

        private System.ComponentModel.IContainer components;

        /// <summary>
        /// Constructor
        /// </summary>
        public VSTEditor()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Initilizes the VST Editor
        /// It will ony become visible, if the loaded plugin has an edior.
        /// </summary>
        /// <param name="vstHandle">The BASS VST handle</param>
        public void VSTInit(int vstHandle, int index)
        {
            try
            {
                m_vstHandle = vstHandle;
                m_vstIndex = index;

                // get VST info
                Un4seen.Bass.AddOn.Vst.BASS_VST_INFO info = new Un4seen.Bass.AddOn.Vst.BASS_VST_INFO();
                // The info is read first so that hasEditor decides whether anything is embedded at
                // all.
                Un4seen.Bass.AddOn.Vst.BassVst.BASS_VST_GetInfo(vstHandle, info);

                // if the plugin has an editor, embed it into form
                if (info.hasEditor)
                {
                    // embed
                    Un4seen.Bass.AddOn.Vst.BassVst.BASS_VST_EmbedEditor(vstHandle, this.Handle);
                    VSTEditorEmbedded = true;
                    // get again new info
                    Un4seen.Bass.AddOn.Vst.BassVst.BASS_VST_GetInfo(vstHandle, info);
                    // resize client area, if width or height is greater 0
                    if (info.editorWidth > 0 && info.editorHeight > 0)
                    {
                        // The size comes from the info re-read after embedding. A zero width or
                        // height keeps the designer size of 366 by 212.
                        this.ClientSize = new Size(info.editorWidth, info.editorHeight);
                    }
                }
                else
                {
                    // Without an editor the form stays hidden, so an empty container is never
                    // shown.
                    this.Hide();
                }
            }
            catch
            {
                VSTEditorEmbedded = false;
                this.Hide();
            }
        }

        /// <summary>
        /// catch the FormClosing event and hide the form
        /// </summary>
        private void frmVSTContainer_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Closing is cancelled and the form is only hidden, so the same instance and its
            // embedded editor can be shown again. The close box never disposes it.
            this.Hide();
            e.Cancel = true;
        }

        private void frmVSTContainer_FormClosed(object sender, FormClosedEventArgs e)
        {
        }

        /// <summary>
        /// Cleanup any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code
        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.SuspendLayout();
            // 
            // frmVSTContainer
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(366, 212);
            this.Font = new System.Drawing.Font("Segoe UI", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte) (0)));
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
            this.Name = "VSTEditor";
            this.Text = "frmVSTContainer";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.frmVSTContainer_FormClosing);
            this.ResumeLayout(false);
        }
        #endregion
    }
}
