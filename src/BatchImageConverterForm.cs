/*
 * Converts a batch of chosen image files to one output format, applying optional edits on the way.
 * Each file is read into memory (WebP first turned into PNG bytes by ImageSharp), decoded by
 * System.Drawing and passed through ApplyImageTransformations, which chains metadata removal,
 * resizing, grayscale, rotation and a watermark, each step making a new image and disposing the
 * last. SaveImage then writes the result with the selected format's encoder, and Preview runs the
 * same chain on the first file only. The file list, the first image's size and the watermark font
 * and colour are form state shared by these handlers.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Forms;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using SixLabors.ImageSharp.Formats.Png;
using SixLabors.ImageSharp.Formats.Webp;

/// <summary>
/// Main form for a batch image converter application.
/// </summary>
public class BatchImageConverterForm : Form
{
    // UI Controls
    private Label inputLabel;
    /// <summary>
    /// Both path boxes are read-only: the input box only shows a count, and the output box holds
    /// the folder picked in BrowseOutputButton_Click, which ConvertButton_Click reads and checks
    /// for existence.
    /// </summary>
    private TextBox inputTextBox;
    private Button browseInputButton;
    private Label outputLabel;
    private TextBox outputTextBox;
    private Button browseOutputButton;
    private Label resizeLabel;
    private Label widthLabel;
    /// <summary>
    /// Width and height are free text, parsed with int.TryParse wherever they are used; text that
    /// is not a positive integer turns off the aspect autofill and, in ResizeImage, the resize
    /// itself.
    /// </summary>
    private TextBox widthTextBox;
    private Label heightLabel;
    private TextBox heightTextBox;
    private CheckBox maintainAspectCheckBox;
    private Label qualityLabel;
    /// <summary>
    /// The value reaches the JPEG encoder and the WebP encoder; the other formats ignore it.
    /// </summary>
    private NumericUpDown qualityNumericUpDown;
    private Label formatLabel;
    private ComboBox formatComboBox;
    private Label manipulationLabel;
    /// <summary>
    /// RotateImage switches on this box's SelectedIndex, so the order of its items is part of the
    /// behavior.
    /// </summary>
    private ComboBox rotationComboBox;
    private CheckBox grayscaleCheckBox;
    private CheckBox removeMetadataCheckBox;
    private Label watermarkLabel;
    private TextBox watermarkTextBox;
    private Button watermarkFontButton;
    private Label filePrefixLabel;
    private TextBox prefixTextBox;
    private Button convertButton;
    private Button previewButton;
    private Label statusLabel;
    private ProgressBar progressBar;
    private PictureBox previewPictureBox;

    // Variables for watermark
    private Font watermarkFont = new Font("Arial", 16);
    /// <summary>
    /// AddWatermark draws with alpha 128, so whichever colour is picked comes out about half
    /// transparent.
    /// </summary>
    private Color watermarkColor = Color.White;

    // Variables for batch conversion
    private List<string> inputFiles = new List<string>();
    /// <summary>
    /// Set while one dimension handler writes the other box, so the TextChanged that write raises
    /// returns at once instead of recalculating the box the user is typing in.
    /// </summary>
    private bool isUpdatingDimensions = false;
    /// <summary>
    /// Stays Empty until a first image loads; while Empty the dimension handlers do nothing, and
    /// ResizeImage treats any valid entry as a request to resize.
    /// </summary>
    private Size originalSize = Size.Empty;

    // WinForms API call to set a cue banner (placeholder) on a TextBox, compatible with .NET Framework 4.8.
    private const int EM_SETCUEBANNER = 0x1501;
    /// <summary>
    /// The cue banner is a hint shown in an empty box and is not part of its Text, so
    /// watermarkTextBox.Text stays empty and no watermark is drawn until the user types.
    /// </summary>
    [DllImport("user32.dll", CharSet = CharSet.Auto)]
    private static extern int SendMessage(IntPtr hWnd, int msg, int wParam, [MarshalAs(UnmanagedType.LPWStr)] string lParam);

    public BatchImageConverterForm()
    {
        // Form settings
        Text = "Batch Image Converter";
        // Controls are placed at fixed pixel coordinates, and the fixed dialog border with no
        // maximize box keeps the form at this size.
        Size = new Size(800, 600);
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        
        // Load icon with error handling
        try
        {
            // The icon is looked up beside the program's own files, whatever the working
            // directory; only a missing file is caught.
            this.Icon = new System.Drawing.Icon(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "app_icon.ico"));
        }
        catch (FileNotFoundException)
        {
            // The warning appears while the constructor is still running, before the form itself
            // is shown; construction then carries on.
            MessageBox.Show("Icon file 'app_icon.ico' not found. The application will run without an icon.", "Icon Not Found", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        // Input controls
        inputLabel = new Label();
        inputLabel.Text = "Input Files:";
        inputLabel.Location = new Point(10, 15);
        inputLabel.Size = new Size(100, 20);
        inputTextBox = new TextBox();
        inputTextBox.Location = new Point(120, 12);
        inputTextBox.Size = new Size(250, 20);
        inputTextBox.ReadOnly = true;
        browseInputButton = new Button();
        browseInputButton.Text = "Browse...";
        browseInputButton.Location = new Point(380, 10);
        browseInputButton.Size = new Size(90, 23);
        browseInputButton.Click += new EventHandler(BrowseInputButton_Click);

        // Output controls
        outputLabel = new Label();
        outputLabel.Text = "Output Folder:";
        outputLabel.Location = new Point(10, 55);
        outputLabel.Size = new Size(100, 20);
        outputTextBox = new TextBox();
        outputTextBox.Location = new Point(120, 52);
        outputTextBox.Size = new Size(250, 20);
        outputTextBox.ReadOnly = true;
        browseOutputButton = new Button();
        browseOutputButton.Text = "Browse...";
        browseOutputButton.Location = new Point(380, 50);
        browseOutputButton.Size = new Size(90, 23);
        browseOutputButton.Click += new EventHandler(BrowseOutputButton_Click);

        // Resize controls
        resizeLabel = new Label();
        resizeLabel.Text = "Resize (Optional):";
        resizeLabel.Location = new Point(10, 100);
        resizeLabel.Size = new Size(100, 20);
        widthLabel = new Label();
        widthLabel.Text = "Width:";
        widthLabel.Location = new Point(120, 100);
        widthLabel.Size = new Size(50, 20);
        widthTextBox = new TextBox();
        widthTextBox.Location = new Point(170, 97);
        widthTextBox.Size = new Size(80, 20);
        // Both boxes are wired to handlers that keep them in proportion to originalSize while
        // Maintain Aspect Ratio is checked.
        widthTextBox.TextChanged += new EventHandler(WidthTextBox_TextChanged);
        heightLabel = new Label();
        heightLabel.Text = "Height:";
        heightLabel.Location = new Point(270, 100);
        heightLabel.Size = new Size(50, 20);
        heightTextBox = new TextBox();
        heightTextBox.Location = new Point(320, 97);
        heightTextBox.Size = new Size(80, 20);
        heightTextBox.TextChanged += new EventHandler(HeightTextBox_TextChanged);
        maintainAspectCheckBox = new CheckBox();
        maintainAspectCheckBox.Text = "Maintain Aspect Ratio";
        maintainAspectCheckBox.Location = new Point(120, 130);
        maintainAspectCheckBox.Size = new Size(150, 20);
        // Checked by default, so after a browse, typing a width fills in the matching height
        // straight away; unchecked, ResizeImage stretches every image to exactly the size typed.
        maintainAspectCheckBox.Checked = true;

        // Image Manipulation
        manipulationLabel = new Label();
        manipulationLabel.Text = "Image Ops:";
        manipulationLabel.Location = new Point(10, 170);
        manipulationLabel.Size = new Size(100, 20);
        grayscaleCheckBox = new CheckBox();
        grayscaleCheckBox.Text = "Grayscale";
        grayscaleCheckBox.Location = new Point(120, 170);
        grayscaleCheckBox.Size = new Size(100, 20);
        rotationComboBox = new ComboBox();
        rotationComboBox.Location = new Point(230, 167);
        rotationComboBox.Size = new Size(120, 20);
        rotationComboBox.DropDownStyle = ComboBoxStyle.DropDownList;
        // Index 1 to 3 are the cases RotateImage handles; index 0 leaves images unturned.
        rotationComboBox.Items.AddRange(new object[] { "No Rotation", "90° Clockwise", "180°", "270° Clockwise" });
        rotationComboBox.SelectedIndex = 0;
        removeMetadataCheckBox = new CheckBox();
        removeMetadataCheckBox.Text = "Remove Metadata";
        removeMetadataCheckBox.Location = new Point(120, 200);
        removeMetadataCheckBox.Size = new Size(150, 20);
        removeMetadataCheckBox.Checked = false;

        // Watermark controls
        watermarkLabel = new Label();
        watermarkLabel.Text = "Watermark:";
        watermarkLabel.Location = new Point(10, 230);
        watermarkLabel.Size = new Size(100, 20);
        watermarkTextBox = new TextBox();
        watermarkTextBox.Location = new Point(120, 227);
        watermarkTextBox.Size = new Size(250, 20);
        // SetPlaceholder reads the text box's Handle, which makes Windows create the control's
        // window here in the constructor, before the box is added to the form.
        SetPlaceholder(watermarkTextBox, "Enter watermark text (optional)");
        watermarkFontButton = new Button();
        watermarkFontButton.Text = "Font/Color...";
        watermarkFontButton.Location = new Point(380, 225);
        watermarkFontButton.Size = new Size(90, 23);
        watermarkFontButton.Click += new EventHandler(WatermarkFontButton_Click);

        // File prefix control
        filePrefixLabel = new Label();
        filePrefixLabel.Text = "File Prefix:";
        filePrefixLabel.Location = new Point(10, 270);
        filePrefixLabel.Size = new Size(100, 20);
        prefixTextBox = new TextBox();
        prefixTextBox.Location = new Point(120, 267);
        prefixTextBox.Size = new Size(250, 20);
        // The prefix is put in front of every output file name exactly as typed; an empty box adds
        // nothing.
        SetPlaceholder(prefixTextBox, "Enter a file prefix (optional)");

        // Format controls
        formatLabel = new Label();
        formatLabel.Text = "Output Format:";
        formatLabel.Location = new Point(10, 310);
        formatLabel.Size = new Size(100, 20);
        formatComboBox = new ComboBox();
        formatComboBox.Location = new Point(120, 307);
        formatComboBox.Size = new Size(120, 20);
        formatComboBox.DropDownStyle = ComboBoxStyle.DropDownList;
        // These strings are matched exactly in FormatComboBox_SelectedIndexChanged, SaveImage and
        // GetOutputExtension, so a renamed or added entry must be changed in all three.
        formatComboBox.Items.AddRange(new object[] { "JPEG", "PNG", "BMP", "GIF", "TIFF", "EXIF", "EMF", "WMF", "WebP" });
        // Index 0 is set before the SelectedIndexChanged handler is attached, so the handler does
        // not run now; the quality box starts enabled, which agrees with JPEG being selected.
        formatComboBox.SelectedIndex = 0;
        formatComboBox.SelectedIndexChanged += new EventHandler(FormatComboBox_SelectedIndexChanged);

        // Quality controls
        qualityLabel = new Label();
        qualityLabel.Text = "Quality (0-100):";
        qualityLabel.Location = new Point(250, 310);
        qualityLabel.Size = new Size(130, 20);
        qualityNumericUpDown = new NumericUpDown();
        qualityNumericUpDown.Location = new Point(380, 307);
        qualityNumericUpDown.Size = new Size(90, 20);
        qualityNumericUpDown.Minimum = 0;
        qualityNumericUpDown.Maximum = 100;
        // 90 is also the fixed quality the default branch of SaveImage uses.
        qualityNumericUpDown.Value = 90;
        qualityNumericUpDown.TextAlign = HorizontalAlignment.Right;

        // Action buttons
        previewButton = new Button();
        previewButton.Text = "Preview";
        previewButton.Location = new Point(10, 350);
        previewButton.Size = new Size(120, 40);
        previewButton.Click += new EventHandler(PreviewButton_Click);
        convertButton = new Button();
        convertButton.Text = "Convert";
        convertButton.Location = new Point(140, 350);
        convertButton.Size = new Size(120, 40);
        convertButton.Font = new Font(this.Font, FontStyle.Bold);
        convertButton.Click += new EventHandler(ConvertButton_Click);

        // Status and Progress
        statusLabel = new Label();
        statusLabel.Text = "Ready.";
        statusLabel.Location = new Point(10, 410);
        statusLabel.Size = new Size(470, 20);
        statusLabel.TextAlign = ContentAlignment.MiddleCenter;
        statusLabel.ForeColor = Color.Blue;
        progressBar = new ProgressBar();
        progressBar.Location = new Point(10, 440);
        progressBar.Size = new Size(470, 20);
        // Shown only while ConvertButton_Click runs; its finally block hides it again.
        progressBar.Visible = false;

        // Preview area
        previewPictureBox = new PictureBox();
        previewPictureBox.Location = new Point(500, 10);
        previewPictureBox.Size = new Size(270, 300);
        previewPictureBox.BorderStyle = BorderStyle.FixedSingle;
        // Zoom fits the whole preview inside the 270 by 300 box at its own proportions, so the
        // preview does not show the output's real pixel size.
        previewPictureBox.SizeMode = PictureBoxSizeMode.Zoom;

        // Add controls to form
        Controls.Add(inputLabel);
        Controls.Add(inputTextBox);
        Controls.Add(browseInputButton);
        Controls.Add(outputLabel);
        Controls.Add(outputTextBox);
        Controls.Add(browseOutputButton);
        Controls.Add(resizeLabel);
        Controls.Add(widthLabel);
        Controls.Add(widthTextBox);
        Controls.Add(heightLabel);
        Controls.Add(heightTextBox);
        Controls.Add(maintainAspectCheckBox);
        Controls.Add(manipulationLabel);
        Controls.Add(grayscaleCheckBox);
        Controls.Add(rotationComboBox);
        Controls.Add(removeMetadataCheckBox);
        Controls.Add(watermarkLabel);
        Controls.Add(watermarkTextBox);
        Controls.Add(watermarkFontButton);
        Controls.Add(filePrefixLabel);
        Controls.Add(prefixTextBox);
        Controls.Add(formatLabel);
        Controls.Add(formatComboBox);
        Controls.Add(qualityLabel);
        Controls.Add(qualityNumericUpDown);
        Controls.Add(previewButton);
        Controls.Add(convertButton);
        Controls.Add(statusLabel);
        Controls.Add(progressBar);
        Controls.Add(previewPictureBox);
    }

    /// <summary>
    /// Uses the user32.dll API to set a placeholder text for a TextBox, which is compatible with .NET Framework 4.8.
    /// </summary>
    /// <param name="textBox">The TextBox control.</param>
    /// <param name="placeholder">The placeholder text.</param>
    private void SetPlaceholder(TextBox textBox, string placeholder)
    {
        SendMessage(textBox.Handle, EM_SETCUEBANNER, 0, placeholder);
    }

    /// <summary>
    /// Displays a file dialog for selecting multiple input image files.
    /// </summary>
    private void BrowseInputButton_Click(object sender, EventArgs e)
    {
        using (OpenFileDialog dialog = new OpenFileDialog())
        {
            dialog.Filter = "Image Files|*.bmp;*.jpg;*.jpeg;*.png;*.gif;*.tif;*.tiff;*.exif;*.emf;*.wmf;*.webp|All Files|*.*";
            dialog.Title = "Select Image Files";
            dialog.Multiselect = true; // Allow multiple file selection
            if (dialog.ShowDialog() == DialogResult.OK)
            {
                // A new selection replaces the list rather than adding to it; cancelling the
                // dialog keeps the earlier list and fields as they were.
                inputFiles.Clear();
                inputFiles.AddRange(dialog.FileNames);
                inputTextBox.Text = string.Format("{0} files selected.", inputFiles.Count);
                // The preview shows an image from the previous selection, so it is disposed and
                // cleared.
                previewPictureBox.Image?.Dispose();
                previewPictureBox.Image = null;
                
                // Auto-populate width and height from the first image
                try
                {
                    if (inputFiles.Count > 0)
                    {
                        // Only the first file is decoded here; the others are not opened until
                        // conversion, so a bad file later in the list shows up only then.
                        byte[] imageBytes = ReadImageBytes(inputFiles[0]);
                        using (MemoryStream ms = new MemoryStream(imageBytes))
                        using (System.Drawing.Image img = System.Drawing.Image.FromStream(ms))
                        {
                            // The fields start at this first image's size; with Maintain Aspect
                            // Ratio checked, pictures of other proportions keep their own (see
                            // ResizeImage).
                            originalSize = img.Size;
                            // originalSize is set before the boxes because writing the width
                            // raises WidthTextBox_TextChanged, which recomputes the height from
                            // it; with the new size the same height comes back, e.g. 1920 by 1080
                            // gives 1920 / 1920 * 1080 = 1080.
                            widthTextBox.Text = originalSize.Width.ToString();
                            heightTextBox.Text = originalSize.Height.ToString();
                        }
                    }
                    statusLabel.Text = string.Format("{0} files selected.", inputFiles.Count);
                    statusLabel.ForeColor = Color.Blue;
                }
                catch (Exception ex)
                {
                    // On failure the file list stays selected, but originalSize and the boxes keep
                    // whatever they held before, which may come from an earlier selection.
                    statusLabel.Text = "Error loading first image for dimensions: " + ex.Message;
                    statusLabel.ForeColor = Color.Red;
                }
            }
        }
    }

    /// <summary>
    /// Displays a folder browser dialog for selecting the output folder.
    /// </summary>
    private void BrowseOutputButton_Click(object sender, EventArgs e)
    {
        using (FolderBrowserDialog dialog = new FolderBrowserDialog())
        {
            dialog.Description = "Select a folder to save the converted images.";
            if (dialog.ShowDialog() == DialogResult.OK)
            {
                // Only the path is stored; whether it still exists is checked when Convert is
                // pressed.
                outputTextBox.Text = dialog.SelectedPath;
                statusLabel.Text = "Output folder selected.";
                statusLabel.ForeColor = Color.Blue;
            }
        }
    }
    
    /// <summary>
    /// Shows font and color dialogs for the watermark.
    /// </summary>
    private void WatermarkFontButton_Click(object sender, EventArgs e)
    {
        using (FontDialog fontDialog = new FontDialog())
        {
            // The dialog opens on the current font, so cancelling leaves it unchanged.
            fontDialog.Font = watermarkFont;
            if (fontDialog.ShowDialog() == DialogResult.OK)
            {
                watermarkFont = fontDialog.Font;
            }
        }
        
        // The colour dialog follows the font dialog whatever that one returned, and each keeps its
        // own old value when cancelled.
        using (ColorDialog colorDialog = new ColorDialog())
        {
            colorDialog.Color = watermarkColor;
            if (colorDialog.ShowDialog() == DialogResult.OK)
            {
                watermarkColor = colorDialog.Color;
            }
        }
    }

    /// <summary>
    /// Keeps the height in proportion while the width is typed, measured against the first image's
    /// size.
    /// </summary>
    private void WidthTextBox_TextChanged(object sender, EventArgs e)
    {
        // No autofill while the other handler is writing, while the lock is off, or before any
        // image size is known.
        if (isUpdatingDimensions || !maintainAspectCheckBox.Checked || originalSize.IsEmpty)
            return;
        int newWidth;
        if (int.TryParse(widthTextBox.Text, out newWidth) && newWidth > 0)
        {
            // Setting Text raises HeightTextBox_TextChanged synchronously inside the assignment;
            // the flag makes that handler return, and it is cleared again right after.
            isUpdatingDimensions = true;
            // With originalSize 1920 by 1080, a width of 1000 gives 1000 / 1920 * 1080 = 562.5,
            // which the int cast cuts to 562. Text that does not parse, or 0, leaves the height
            // alone.
            heightTextBox.Text = ((int)(((double)newWidth / originalSize.Width) * originalSize.Height)).ToString();
            isUpdatingDimensions = false;
        }
    }

    /// <summary>
    /// Mirror of WidthTextBox_TextChanged: the width follows the typed height, e.g. a height of 540
    /// with originalSize 1920 by 1080 gives 540 / 1080 * 1920 = 960.
    /// </summary>
    private void HeightTextBox_TextChanged(object sender, EventArgs e)
    {
        if (isUpdatingDimensions || !maintainAspectCheckBox.Checked || originalSize.IsEmpty)
            return;
        int newHeight;
        if (int.TryParse(heightTextBox.Text, out newHeight) && newHeight > 0)
        {
            isUpdatingDimensions = true;
            widthTextBox.Text = ((int)(((double)newHeight / originalSize.Height) * originalSize.Width)).ToString();
            isUpdatingDimensions = false;
        }
    }

    /// <summary>
    /// Enables or disables the quality control based on the selected format.
    /// </summary>
    private void FormatComboBox_SelectedIndexChanged(object sender, EventArgs e)
    {
        // The box is a drop-down list given an initial selection, so SelectedItem holds one of the
        // strings added in the constructor.
        string selectedFormat = formatComboBox.SelectedItem.ToString();
        // Quality is only editable for JPEG and WebP; SetControlsEnabled(true) after a batch
        // applies this rule again.
        qualityNumericUpDown.Enabled = (selectedFormat == "JPEG" || selectedFormat == "WebP");
    }

    /// <summary>
    /// Shows a preview of the image with all transformations applied.
    /// </summary>
    private void PreviewButton_Click(object sender, EventArgs e)
    {
        // Preview needs only one file and always uses the first in the list.
        if (inputFiles.Count == 0)
        {
            MessageBox.Show("Please select at least one image file to preview.", "No Files Selected", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // The image shown before is disposed before it is replaced, so repeated previews do not
        // keep old bitmaps alive.
        previewPictureBox.Image?.Dispose();
        previewPictureBox.Image = null;
        System.Drawing.Image originalImage = null;
        System.Drawing.Image transformedImage = null;

        try
        {
            // Preview the first image in the list
            byte[] imageBytes = ReadImageBytes(inputFiles[0]);
            using (MemoryStream ms = new MemoryStream(imageBytes))
            {
                originalImage = System.Drawing.Image.FromStream(ms);
                transformedImage = ApplyImageTransformations(originalImage);
                // The picture box holds on to the transformed image; it is disposed by the next
                // preview or a new browse, not here.
                previewPictureBox.Image = transformedImage;
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show("An error occurred during preview: " + ex.Message, "Preview Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            // Only the decoded original is disposed, since ApplyImageTransformations worked on a
            // clone. If a transformation throws, nothing was assigned and the picture box stays
            // empty.
            originalImage?.Dispose();
        }
    }

    /// <summary>
    /// Performs the image conversion for all selected files using async/await.
    /// </summary>
    private async void ConvertButton_Click(object sender, EventArgs e)
    {
        // Both checks run before anything is disabled, so a bad setup returns with the form still
        // usable.
        if (inputFiles.Count == 0 || string.IsNullOrEmpty(outputTextBox.Text))
        {
            statusLabel.Text = "Please select input files and an output folder.";
            statusLabel.ForeColor = Color.Red;
            return;
        }
        if (!Directory.Exists(outputTextBox.Text))
        {
            statusLabel.Text = "Output folder does not exist.";
            statusLabel.ForeColor = Color.Red;
            return;
        }

        // The loop reads prefix, format, quality, watermark and resize settings afresh for each
        // file, so the controls are disabled to keep one batch on one set of settings.
        SetControlsEnabled(false);
        progressBar.Visible = true;
        // The bar steps by one per file, so its maximum is the file count.
        progressBar.Maximum = inputFiles.Count;
        progressBar.Value = 0;
        List<string> failedFiles = new List<string>();
        // Compares without case, as Windows file names do, so Photo.jpg and photo.jpg count as the
        // same output.
        HashSet<string> outputFilePaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        try
        {
            // Files are processed in selection order, one at a time on the UI thread.
            for (int i = 0; i < inputFiles.Count; i++)
            {
                string inputFilePath = inputFiles[i];
                string originalFileName = Path.GetFileNameWithoutExtension(inputFilePath);
                statusLabel.Text = $"Converting file {i + 1} of {inputFiles.Count}: {originalFileName}";
                statusLabel.ForeColor = Color.Blue;

                // Declared per file so the finally block can dispose whatever was created even
                // when a later step throws.
                System.Drawing.Image finalImage = null;
                System.Drawing.Image originalImage = null;
                try
                {
                    // Decoded from an in-memory copy so the input file is not locked; this matters
                    // when the output folder is the input folder and a name collides. GDI+ may read
                    // the stream again for the image and its clones, so it stays open until saved.
                    byte[] imageBytes = ReadImageBytes(inputFilePath);
                    using (MemoryStream ms = new MemoryStream(imageBytes))
                    {
                        // A file that cannot be decoded throws here and is recorded as a failure
                        // like any other error.
                        originalImage = System.Drawing.Image.FromStream(ms);

                        finalImage = ApplyImageTransformations(originalImage);
                        
                        // Format and prefix are read from the controls on every pass, not once per
                        // batch.
                        string outputExtension = GetOutputExtension();
                        string filePrefix = prefixTextBox.Text;
                        // The original extension is dropped and replaced; a name already written in
                        // this batch (photo.png, then photo.bmp) gets " (2)", so none is overwritten.
                        string outputFileName = filePrefix + originalFileName + outputExtension;
                        // With prefix "web_" and JPEG selected, an input named photo.png becomes
                        // web_photo.jpg in the output folder.
                        string outputFilePath = Path.Combine(outputTextBox.Text, outputFileName);
                        // Add returns false when the path is already in the set, so n counts up
                        // until a free name is found: a third photo file in one batch becomes
                        // photo (3).jpg. The set holds only names written in this run.
                        for (int n = 2; !outputFilePaths.Add(outputFilePath); n++)
                            outputFilePath = Path.Combine(outputTextBox.Text, $"{filePrefix}{originalFileName} ({n}){outputExtension}");
                        
                        // Saving happens inside the using block so the memory stream behind the
                        // decoded image is still open.
                        SaveImage(finalImage, outputFilePath);
                    }
                }
                catch (Exception ex)
                {
                    // A failure on one file is shown and the loop moves on; the final status counts
                    // the failures and names each with its error.
                    failedFiles.Add($"{originalFileName}: {ex.Message}");
                    // This message is replaced by the next file's progress text; failedFiles keeps
                    // the failures for the final summary.
                    statusLabel.Text = $"Error converting {originalFileName}: {ex.Message}. Skipping file.";
                    statusLabel.ForeColor = Color.Red;
                }
                finally
                {
                    // Explicitly dispose images to prevent memory issues
                    originalImage?.Dispose();
                    // The final image is a separate object from the original, so both are
                    // disposed; either is null if the failure came before it was made.
                    finalImage?.Dispose();
                }
                // Advanced for failed files too, so the bar reaches its maximum either way.
                progressBar.Value = i + 1;
                // Each file is converted synchronously on the UI thread; this await hands control
                // back to the message loop between files so the label and bar repaint and the
                // window responds, costing 50 ms per file, five seconds for 100 files.
                await Task.Delay(50);
                finalImage = null;
                originalImage = null;
            }
            // With 10 files of which 2 fail, the label reads "Batch conversion complete: 2 of 10
            // files failed." followed by both messages joined with "; ".
            statusLabel.Text = failedFiles.Count == 0 ? "Batch conversion complete!" : $"Batch conversion complete: {failedFiles.Count} of {inputFiles.Count} files failed. {string.Join("; ", failedFiles)}";
            statusLabel.ForeColor = failedFiles.Count == 0 ? Color.Green : Color.Red;
        }
        finally
        {
            // Runs even when something outside the per-file try throws, so the form is not left
            // locked after a batch.
            SetControlsEnabled(true);
            progressBar.Visible = false;
        }
    }
    
    /// <summary>
    /// A helper method to apply all selected transformations to a source image.
    /// </summary>
    private System.Drawing.Image ApplyImageTransformations(System.Drawing.Image sourceImage)
    {
        // Clone the image first. This ensures that we are working with a clean copy; the
        // caller keeps the original image's stream open until the result is saved.
        System.Drawing.Image tempImage = (System.Drawing.Image)sourceImage.Clone();

        // Each step returns a new image and the previous one is disposed only once its replacement
        // exists, so tempImage always names exactly one live image that the catch block can
        // dispose.
        try
        {
            // Apply transformations in sequence
            if (removeMetadataCheckBox.Checked)
            {
                // Done first so resizing and the later steps work from the redrawn bitmap.
                System.Drawing.Image newImage = RemoveMetadata(tempImage);
                tempImage.Dispose();
                tempImage = newImage;
            }

            // Called unconditionally; ResizeImage returns a clone when no resize is needed, so
            // tempImage can be disposed without a special case.
            System.Drawing.Image resized = ResizeImage(tempImage);
            tempImage.Dispose();
            tempImage = resized;

            if (grayscaleCheckBox.Checked)
            {
                System.Drawing.Image gray = ConvertToGrayscale(tempImage);
                tempImage.Dispose();
                tempImage = gray;
            }

            // Rotation follows resizing, so the typed size refers to the picture before it turns:
            // 960 by 540 with 90° clockwise saves a 540 by 960 image. RotateImage returns a new
            // Bitmap even with no rotation.
            System.Drawing.Image rotated = RotateImage(tempImage);
            tempImage.Dispose();
            tempImage = rotated;

            // Last step, so the text sits in the bottom right of the final, resized and rotated
            // image and is itself neither turned nor grayed.
            if (!string.IsNullOrEmpty(watermarkTextBox.Text))
            {
                System.Drawing.Image watermarked = AddWatermark(tempImage, watermarkTextBox.Text);
                tempImage.Dispose();
                tempImage = watermarked;
            }

            // The caller owns the returned image and must dispose it.
            return tempImage;
        }
        catch (Exception)
        {
            // Clean up in case of an exception during transformation
            tempImage?.Dispose();
            // The original exception is rethrown unchanged so the preview or the batch loop
            // reports it.
            throw;
        }
    }

    /// <summary>
    /// Saves an image to a new Bitmap object, effectively removing all EXIF and other metadata.
    /// </summary>
    private System.Drawing.Image RemoveMetadata(System.Drawing.Image sourceImage)
    {
        // The new bitmap receives only the drawn pixels; property items of the source, such as
        // EXIF tags, are not carried over.
        Bitmap cleanedImage = new Bitmap(sourceImage.Width, sourceImage.Height);
        using(Graphics g = Graphics.FromImage(cleanedImage))
        {
            // Width and height are given explicitly so the draw fills the new bitmap one pixel per
            // pixel; drawing by position alone would scale by the source's resolution setting.
            g.DrawImage(sourceImage, 0, 0, sourceImage.Width, sourceImage.Height);
        }
        return cleanedImage;
    }

    /// <summary>
    /// Draws a semi-transparent watermark text onto the image.
    /// </summary>
    private System.Drawing.Image AddWatermark(System.Drawing.Image sourceImage, string text)
    {
        // new Bitmap(sourceImage) copies the pixels into a separate bitmap, leaving the source for
        // the caller to dispose.
        Bitmap watermarkedImage = new Bitmap(sourceImage);
        using (Graphics g = Graphics.FromImage(watermarkedImage))
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;

            // Measured with this Graphics and the chosen font so the placement below allows for
            // the text's full size.
            SizeF textSize = g.MeasureString(text, watermarkFont);

            // Position the watermark in the bottom right corner with a 10px margin
            float x = watermarkedImage.Width - textSize.Width - 10;
            // On an 800 by 600 image a 200 by 30 text block starts at x 590, y 560. Text wider or
            // taller than the image gives negative coordinates and is cut off at the left or top
            // edge.
            float y = watermarkedImage.Height - textSize.Height - 10;
            
            // Alpha 128 of 255 keeps the chosen colour's RGB but draws it about half transparent.
            using (Brush brush = new SolidBrush(Color.FromArgb(128, watermarkColor)))
            {
                g.DrawString(text, watermarkFont, brush, new PointF(x, y));
            }
        }
        return watermarkedImage;
    }

    /// <summary>
    /// Switches all input controls together; the batch turns them off at the start and back on in
    /// its finally block.
    /// </summary>
    private void SetControlsEnabled(bool enabled)
    {
        browseInputButton.Enabled = enabled;
        browseOutputButton.Enabled = enabled;
        widthTextBox.Enabled = enabled;
        heightTextBox.Enabled = enabled;
        maintainAspectCheckBox.Enabled = enabled;
        grayscaleCheckBox.Enabled = enabled;
        rotationComboBox.Enabled = enabled;
        removeMetadataCheckBox.Enabled = enabled;
        watermarkTextBox.Enabled = enabled;
        watermarkFontButton.Enabled = enabled;
        prefixTextBox.Enabled = enabled;
        formatComboBox.Enabled = enabled;
        // Quality is first set with the rest and then, when enabling, narrowed back to JPEG and
        // WebP by the format handler; the handler has to run after this line or the box would be
        // enabled for every format.
        qualityNumericUpDown.Enabled = enabled;
        if (enabled) FormatComboBox_SelectedIndexChanged(formatComboBox, EventArgs.Empty);
        previewButton.Enabled = enabled;
        convertButton.Enabled = enabled;
    }

    private System.Drawing.Image ResizeImage(System.Drawing.Image sourceImage)
    {
        int newWidth, newHeight;
        // Fields left at the first image's size, as Browse fills them, ask for no resize.
        if (int.TryParse(widthTextBox.Text, out newWidth) && newWidth > 0 &&
            int.TryParse(heightTextBox.Text, out newHeight) && newHeight > 0 &&
            new Size(newWidth, newHeight) != originalSize)
        {
            // With the aspect lock on, a picture shaped unlike the first keeps its own proportions:
            // its height follows the entered width, truncated as in WidthTextBox_TextChanged.
            if (maintainAspectCheckBox.Checked && sourceImage.Size != originalSize)
                newHeight = (int)(((double)newWidth / sourceImage.Width) * sourceImage.Height);
            // When the target size already matches the source, nothing is redrawn and the clone
            // below is returned.
            if (newWidth != sourceImage.Width || newHeight != sourceImage.Height)
            {
                // A height truncated to 0, as for a width of 1 on a picture 1000 wide and 10 high,
                // makes this constructor throw and the file fails.
                Bitmap resizedImage = new Bitmap(newWidth, newHeight);
                using (Graphics g = Graphics.FromImage(resizedImage))
                {
                    // Bicubic interpolation gives smoother scaling than the default at a higher
                    // cost.
                    g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                    g.DrawImage(sourceImage, 0, 0, newWidth, newHeight);
                }
                return resizedImage;
            }
        }
        // An unchanged image still comes back as a new object, so the caller can dispose its input
        // in every case.
        return (System.Drawing.Image)sourceImage.Clone();
    }

    private System.Drawing.Image ConvertToGrayscale(System.Drawing.Image sourceImage)
    {
        Bitmap grayscaleImage = new Bitmap(sourceImage.Width, sourceImage.Height);
        // Rows are input red, green, blue, alpha and offset; each output colour channel gets 0.3 R
        // + 0.59 G + 0.11 B, so all three come out equal. Pure red becomes roughly 76 in each
        // channel, and since the weights add to 1, white stays white.
        ColorMatrix colorMatrix = new ColorMatrix(new float[][]
        {
            new float[] {.3f, .3f, .3f, 0, 0},
            new float[] {.59f, .59f, .59f, 0, 0},
            new float[] {.11f, .11f, .11f, 0, 0},
            new float[] {0, 0, 0, 1, 0},
            new float[] {0, 0, 0, 0, 1}
        });
        // The attributes carry the matrix into DrawImage, which applies it to every pixel as it
        // draws.
        ImageAttributes attributes = new ImageAttributes();
        attributes.SetColorMatrix(colorMatrix);
        using (Graphics g = Graphics.FromImage(grayscaleImage))
        {
            // Source and destination rectangles have the same size, so apart from the colour
            // change the image is copied one to one.
            g.DrawImage(sourceImage, new Rectangle(0, 0, sourceImage.Width, sourceImage.Height),
                        0, 0, sourceImage.Width, sourceImage.Height, GraphicsUnit.Pixel, attributes);
        }
        attributes.Dispose();
        return grayscaleImage;
    }

    private System.Drawing.Image RotateImage(System.Drawing.Image sourceImage)
    {
        // A Metafile (EMF or WMF left at its own size) is drawn into a new Bitmap; a Bitmap is
        // cloned as it is.
        Bitmap rotatedImage = sourceImage is Bitmap ? (Bitmap)sourceImage.Clone() : new Bitmap(sourceImage);
        // Index 0, or any index without a case, leaves the clone as it is.
        switch (rotationComboBox.SelectedIndex)
        {
            case 1: // 90 degrees
                // A quarter turn swaps width and height.
                rotatedImage.RotateFlip(RotateFlipType.Rotate90FlipNone);
                break;
            case 2: // 180 degrees
                rotatedImage.RotateFlip(RotateFlipType.Rotate180FlipNone);
                break;
            case 3: // 270 degrees
                rotatedImage.RotateFlip(RotateFlipType.Rotate270FlipNone);
                break;
        }
        return rotatedImage;
    }

    /// <summary>
    /// Picks the encoder and its options from the format box's text; the extension in
    /// outputFilePath comes separately from GetOutputExtension.
    /// </summary>
    private void SaveImage(System.Drawing.Image imageToSave, string outputFilePath)
    {
        string format = formatComboBox.SelectedItem.ToString();
        ImageFormat imageFormat;
        ImageCodecInfo codecInfo;
        EncoderParameters encoderParameters;
        EncoderParameter qualityParameter;

        switch (format)
        {
            case "JPEG":
                imageFormat = ImageFormat.Jpeg;
                codecInfo = GetEncoder(ImageFormat.Jpeg);
                encoderParameters = new EncoderParameters(1);
                // Encoder.Quality takes a long; the box's 0 to 100 value goes straight through,
                // lower values giving smaller files with more loss.
                qualityParameter = new EncoderParameter(Encoder.Quality, (long)qualityNumericUpDown.Value);
                encoderParameters.Param[0] = qualityParameter;
                imageToSave.Save(outputFilePath, codecInfo, encoderParameters);
                encoderParameters.Dispose();
                break;
            case "PNG":
                imageFormat = ImageFormat.Png;
                imageToSave.Save(outputFilePath, imageFormat);
                break;
            case "BMP":
                imageFormat = ImageFormat.Bmp;
                imageToSave.Save(outputFilePath, imageFormat);
                break;
            case "GIF":
                imageFormat = ImageFormat.Gif;
                imageToSave.Save(outputFilePath, imageFormat);
                break;
            case "TIFF":
                imageFormat = ImageFormat.Tiff;
                imageToSave.Save(outputFilePath, imageFormat);
                break;
            case "EXIF":
                imageFormat = ImageFormat.Exif;
                // These three formats are checked first because GDI+ may have no encoder for them;
                // the NotSupportedException lands in ConvertButton_Click's per-file catch and the
                // file is listed as failed.
                if (GetEncoder(imageFormat) == null) throw new NotSupportedException("No " + format + " encoder is installed");
                imageToSave.Save(outputFilePath, imageFormat);
                break;
            case "EMF":
                imageFormat = ImageFormat.Emf;
                if (GetEncoder(imageFormat) == null) throw new NotSupportedException("No " + format + " encoder is installed");
                imageToSave.Save(outputFilePath, imageFormat);
                break;
            case "WMF":
                imageFormat = ImageFormat.Wmf;
                if (GetEncoder(imageFormat) == null) throw new NotSupportedException("No " + format + " encoder is installed");
                imageToSave.Save(outputFilePath, imageFormat);
                break;
            case "WebP":
                // GDI+ has no WebP encoder: the pixels go through PNG in memory to ImageSharp.
                using (MemoryStream ms = new MemoryStream())
                {
                    // PNG is lossless, so ImageSharp receives exactly the pixels GDI+ holds, alpha
                    // included.
                    imageToSave.Save(ms, ImageFormat.Png);
                    // Rewound so Load reads from the first byte written.
                    ms.Position = 0;
                    using (SixLabors.ImageSharp.Image webpImage = SixLabors.ImageSharp.Image.Load(ms))
                    {
                        // The quality box's value goes to the WebP encoder as an int, and
                        // ImageSharp, not GDI+, writes the output file.
                        SixLabors.ImageSharp.ImageExtensions.Save(webpImage, outputFilePath, new WebpEncoder { Quality = (int)qualityNumericUpDown.Value });
                    }
                }
                break;
            default: // In case a format is not explicitly handled, default to JPEG.
                imageFormat = ImageFormat.Jpeg;
                codecInfo = GetEncoder(ImageFormat.Jpeg);
                EncoderParameters defaultParams = new EncoderParameters(1);
                // Fixed at 90 here, not taken from the quality box.
                EncoderParameter defaultQuality = new EncoderParameter(Encoder.Quality, 90L);
                defaultParams.Param[0] = defaultQuality;
                imageToSave.Save(outputFilePath, codecInfo, defaultParams);
                defaultParams.Dispose();
                break;
        }
    }

    /// <summary>
    /// Returns the appropriate file extension for the selected output format.
    /// </summary>
    private string GetOutputExtension()
    {
        // Must stay in step with the cases in SaveImage so each file's extension matches its
        // contents.
        switch (formatComboBox.SelectedItem.ToString())
        {
            case "PNG": return ".png";
            case "BMP": return ".bmp";
            case "GIF": return ".gif";
            case "TIFF": return ".tiff";
            case "EXIF": return ".exif";
            case "EMF": return ".emf";
            case "WMF": return ".wmf";
            case "WebP": return ".webp";
            // JPEG and any unlisted entry get ".jpg", matching SaveImage's default of writing
            // JPEG.
            case "JPEG": default: return ".jpg";
        }
    }

    /// <summary>
    /// Reads an input file's bytes for System.Drawing; a WebP file, which GDI+ cannot decode, is
    /// decoded by ImageSharp and handed on as PNG bytes.
    /// </summary>
    private byte[] ReadImageBytes(string filePath)
    {
        // The whole file is read at once, so the input is closed before any decoding starts.
        byte[] imageBytes = File.ReadAllBytes(filePath);
        // Only the extension decides: a WebP file named with another extension is passed to GDI+
        // unchanged.
        if (!string.Equals(Path.GetExtension(filePath), ".webp", StringComparison.OrdinalIgnoreCase))
            return imageBytes;
        // ImageSharp detects the format from the bytes themselves.
        using (SixLabors.ImageSharp.Image webpImage = SixLabors.ImageSharp.Image.Load(imageBytes))
        using (MemoryStream ms = new MemoryStream())
        {
            webpImage.Save(ms, new PngEncoder());
            // ToArray copies the encoded PNG out before the stream is disposed.
            return ms.ToArray();
        }
    }

    /// <summary>
    /// Searches the installed GDI+ encoders for the one whose format GUID matches.
    /// </summary>
    private ImageCodecInfo GetEncoder(ImageFormat format)
    {
        ImageCodecInfo[] codecs = ImageCodecInfo.GetImageEncoders();
        foreach (ImageCodecInfo codec in codecs)
        {
            if (codec.FormatID == format.Guid)
            {
                return codec;
            }
        }
        // Null when no such encoder is installed; SaveImage tests this for EXIF, EMF and WMF.
        return null;
    }
}
