/*
 * Turns a folder's JPG images into an AVI video while the form is shown, showing progress, elapsed
 * time and an estimate of time left. The Shown handler sorts the images by full path, opens the
 * writer at the first image's size, and draws each chosen image onto the writer's output bitmap
 * before adding it as one or more frames. FormClosing sets the shared quitting flag once the user
 * confirms. The loop checks that flag after each frame, and Application.DoEvents lets the close
 * request through. A run that does not finish deletes the output file.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace JPGs_to_AVI_2
{
    public class ConversionForm : Form
    {
#region Variables
        protected DirectoryInfo _sourceFolder;
        protected FileInfo _outputFile;
        protected int _framesPerImage;
        /// <summary>
        /// Keeps images whose zero-based index in sorted order divides evenly by this value; it is
        /// used as a divisor, so it must be at least 1.
        /// </summary>
        protected int _useEveryNthImage;
        protected uint _framerate;
        protected bool _automated;

        protected bool _quitting;

        private ProgressBar progressBar1;
        private Label label_elapsed;

        private Label label_remaining;
        private System.ComponentModel.IContainer components;
#endregion

#region Constructor
        public ConversionForm(DirectoryInfo sourceFolder, FileInfo outputFile, int framesPerImage, int useEveryNthImage, uint framerate, bool automated)
        {
            InitializeComponent();

            _sourceFolder = sourceFolder;
            _outputFile = outputFile;
            _framesPerImage = framesPerImage;
            _useEveryNthImage = useEveryNthImage;
            _framerate = framerate;
            _automated = automated;
        }
#endregion

#region Events
        private void ConversionForm_Shown(object sender, EventArgs e)
        {
            var files = _sourceFolder.GetFiles("*.jpg").OrderBy(f => f.FullName).ToList();
            var fileCount = files.Count();

            progressBar1.Value = 0;
            // Ceiling division counts the chosen images, then each one adds _framesPerImage
            // frames: 10 files, every 3rd, 2 frames each gives (10+2)/3 = 4 images (0, 3, 6, 9)
            // and 8 frames.
            progressBar1.Maximum = (fileCount + _useEveryNthImage - 1) / _useEveryNthImage * _framesPerImage;

            var completed = false;
            var startTime = DateTime.Now;

            var writer = new AviWriter();
            try
            {
                // The first image only sets the video size.
                var image = Image.FromFile(files[0].FullName);
                var output = writer.Open(_outputFile.FullName, _framerate, image.Width, image.Height);
                image.Dispose();
                var g = Graphics.FromImage(output);

                var n = 0;
                foreach (var file in files)
                {
                    if (n % _useEveryNthImage == 0)
                    {
                        image = Image.FromFile(file.FullName);
                        image.RotateFlip(RotateFlipType.Rotate180FlipX);
                        // Each image is stretched to the output size, so images with other
                        // dimensions are scaled to match the first one.
                        g.DrawImage(image, 0, 0, output.Width, output.Height);
                        image.Dispose();

                        for (var i = 0; i < _framesPerImage; ++i)
                        {
                            writer.AddFrame();
                            progressBar1.PerformStep();
                            label_elapsed.Text = DateTime.Now.Subtract(startTime).ToString();

                            // Value is at least 1 here because PerformStep has just run with Step
                            // 1. Example: 2 of 8 frames done in 4 s gives 2 s per frame, so 6
                            // frames remain, about 12 s.
                            var ticksPerFrame = (DateTime.Now.Ticks - startTime.Ticks) / progressBar1.Value;
                            var remainingTime = (progressBar1.Maximum - progressBar1.Value) * ticksPerFrame;
                            label_remaining.Text = new TimeSpan(remainingTime).ToString();
                            Application.DoEvents();

                            // This only leaves the frame loop; the check below leaves the file
                            // loop.
                            if (_quitting)
                                break;
                        }
                    }
                    ++n;

                    if (_quitting)
                        break;
                }
                g.Dispose();

                // An exception or a quit request leaves completed false, so the output file is
                // deleted below.
                if (!_quitting)
                    completed = true;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.ToString());
            }

            // Close runs after both success and an exception, before any delete.
            writer.Close();

            if (completed)
            {
                // Opens the parent of the source folder in Explorer.
                Process.Start("explorer.exe", "\"" + _sourceFolder.Parent.FullName + "\"");
                if (!_automated)
                    MessageBox.Show("Finished in " + DateTime.Now.Subtract(startTime));
            }
            else
                _outputFile.Delete();

            // Hiding does not raise FormClosing, so no confirmation appears.
            Hide();
        }

        private void ConversionForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Only closes started by the user ask for confirmation; any other close goes ahead at
            // once.
            if (e.CloseReason != CloseReason.UserClosing)
                return;

            // On OK, Cancel stays false and the close goes ahead, and the running loop stops at
            // its next check; on Cancel the form stays open and the conversion continues.
            if (MessageBox.Show("Are you sure you want to quit?", "Confirm", MessageBoxButtons.OKCancel) == DialogResult.OK)
                _quitting = true;
            else
                e.Cancel = true;
        }
#endregion

#region Methods
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
                components.Dispose();
            
            base.Dispose(disposing);
        }
#endregion

#region Designer's Domain
        /// <summary>
        /// Lays out the controls and hooks up the Shown and FormClosing handlers that drive the
        /// conversion.
        /// </summary>
        private void InitializeComponent()
        {
        this.progressBar1 = new System.Windows.Forms.ProgressBar();
            this.label_elapsed = new System.Windows.Forms.Label();
            this.label_remaining = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // progressBar1
            // 
            this.progressBar1.Anchor = ((System.Windows.Forms.AnchorStyles) (((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.progressBar1.Location = new System.Drawing.Point(12, 12);
            this.progressBar1.Name = "progressBar1";
            this.progressBar1.Size = new System.Drawing.Size(221, 23);
            this.progressBar1.Step = 1;
            this.progressBar1.TabIndex = 0;
            // 
            // label_elapsed
            // 
            this.label_elapsed.Location = new System.Drawing.Point(12, 38);
            this.label_elapsed.Name = "label_elapsed";
            this.label_elapsed.Size = new System.Drawing.Size(100, 23);
            this.label_elapsed.TabIndex = 1;
            this.label_elapsed.Text = "elapsed";
            // 
            // label_remaining
            // 
            this.label_remaining.Anchor = ((System.Windows.Forms.AnchorStyles) ((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.label_remaining.Location = new System.Drawing.Point(133, 38);
            this.label_remaining.Name = "label_remaining";
            this.label_remaining.Size = new System.Drawing.Size(100, 23);
            this.label_remaining.TabIndex = 2;
            this.label_remaining.Text = "remaining";
            this.label_remaining.TextAlign = System.Drawing.ContentAlignment.TopRight;
            // 
            // ConversionForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(245, 59);
            this.Controls.Add(this.label_remaining);
            this.Controls.Add(this.label_elapsed);
            this.Controls.Add(this.progressBar1);
            this.MaximizeBox = false;
            this.MaximumSize = new System.Drawing.Size(99999, 93);
            this.MinimizeBox = false;
            this.MinimumSize = new System.Drawing.Size(250, 93);
            this.Name = "ConversionForm";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.Text = "Conversion";
            this.Shown += new System.EventHandler(this.ConversionForm_Shown);
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.ConversionForm_FormClosing);
            this.ResumeLayout(false);
        }
#endregion
    }
}
