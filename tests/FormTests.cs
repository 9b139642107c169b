/*
 * Tests the batch image converter form by reaching its private fields and handlers through
 * reflection, filling the fields that its dialogs would fill instead of opening them. Each test
 * gets a fresh form and a fresh temporary folder with an "out" subfolder, and Dispose removes
 * both. Select mimics the Browse buttons, and Convert clicks Convert and pumps messages until the
 * button is enabled again. The assertions then read back the written files, the status label and
 * the progress bar.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Drives the form's private members as its buttons and fields join them. Nothing here opens a
/// dialog: the Browse and Font/Color buttons are replaced by setting the fields they fill.
/// </summary>
public class FormTests : IDisposable
{
    /// <summary>
    /// Only private instance members are found; a static field or method would give null and fail
    /// the lookup.
    /// </summary>
    const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;
    /// <summary>
    /// xUnit builds a new instance of the class for each test, so every test starts with untouched
    /// fields.
    /// </summary>
    readonly BatchImageConverterForm form = new BatchImageConverterForm();
    /// <summary>
    /// A GUID-named folder keeps one test's pictures and outputs apart from every other test's.
    /// </summary>
    readonly string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
    readonly string output;

    public FormTests()
    {
        // Nesting the output folder inside the test folder lets the single recursive delete in
        // Dispose remove both.
        output = Directory.CreateDirectory(Path.Combine(folder, "out")).FullName;
    }

    public void Dispose()
    {
        form.Dispose();
        Directory.Delete(folder, true);
    }

    /// <summary>
    /// A renamed or missing field makes GetField return null, so the test fails with a
    /// NullReferenceException rather than a compile error.
    /// </summary>
    T Get<T>(string name) => (T)typeof(BatchImageConverterForm).GetField(name, Private).GetValue(form);

    void Set(string name, object value) => typeof(BatchImageConverterForm).GetField(name, Private).SetValue(form, value);

    /// <summary>
    /// Exceptions thrown by the invoked method arrive wrapped in a TargetInvocationException.
    /// </summary>
    object Call(string name, params object[] args) => typeof(BatchImageConverterForm).GetMethod(name, Private).Invoke(form, args);

    string Status => Get<Label>("statusLabel").Text;

    /// <summary>
    /// Writes a solid-colour picture of the given size and format into the test folder and returns
    /// its path.
    /// </summary>
    string Picture(string name, int width, int height, Color color, ImageFormat format)
    {
        string path = Path.Combine(folder, name);
        using (Bitmap bitmap = new Bitmap(width, height))
        {
            using (Graphics g = Graphics.FromImage(bitmap)) g.Clear(color);
            bitmap.Save(path, format);
        }
        return path;
    }

    /// <summary>What the Browse buttons do once their dialogs return.</summary>
    void Select(params string[] files)
    {
        // AddRange appends, so calling Select twice would queue both sets of files.
        Get<List<string>>("inputFiles").AddRange(files);
        // The size fields come from the first file only; disposing the image releases the file
        // lock that Image.FromFile holds, which the final folder delete needs.
        using (System.Drawing.Image first = System.Drawing.Image.FromFile(files[0]))
        {
            Set("originalSize", first.Size);
            Get<TextBox>("widthTextBox").Text = first.Width.ToString();
            Get<TextBox>("heightTextBox").Text = first.Height.ToString();
        }
        Get<TextBox>("outputTextBox").Text = output;
    }

    /// <summary>Clicks Convert and pumps messages until the async batch ends.</summary>
    void Convert()
    {
        // The handler is async, and with a Windows Forms context its continuations are posted back
        // to this thread, where the DoEvents loop below runs them.
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        Call("ConvertButton_Click", null, EventArgs.Empty);
        Stopwatch timer = Stopwatch.StartNew();
        // The batch counts as finished once Convert is enabled again; the 60-second cap turns a
        // hang into a failed assertion instead of a stuck run.
        while (!Get<Button>("convertButton").Enabled && timer.Elapsed.TotalSeconds < 60)
            Application.DoEvents();
        Assert.True(Get<Button>("convertButton").Enabled, "the batch did not end");
    }

    static Size SizeOf(string path)
    {
        using (System.Drawing.Image image = System.Drawing.Image.FromFile(path)) return image.Size;
    }

    [Fact]
    public void Start_ShowsTitleAndIconFromAnyFolder()
    {
        // Moving the working directory away shows that the title and icon do not depend on where
        // the program was started.
        Environment.CurrentDirectory = Path.GetTempPath();
        using (BatchImageConverterForm started = new BatchImageConverterForm())
        {
            Assert.Equal("Batch Image Converter", started.Text);
            Assert.Equal(new Size(32, 32), started.Icon.Size);
        }
    }

    [Fact]
    public void ResizeFields_FollowTheFirstImagesProportionsWhileTheBoxIsChecked()
    {
        TextBox width = Get<TextBox>("widthTextBox"), height = Get<TextBox>("heightTextBox");
        width.Text = "100";
        // Before originalSize is set, changing the width leaves the height untouched.
        Assert.Equal("", height.Text);
        Set("originalSize", new Size(4000, 3000));
        width.Text = "1000";
        // 1000 × 3000 / 4000 = 750.
        Assert.Equal("750", height.Text);
        height.Text = "500";
        // 500 × 4000 / 3000 = 666.67, which is truncated to 666, not rounded.
        Assert.Equal("666", width.Text);
        Get<CheckBox>("maintainAspectCheckBox").Checked = false;
        width.Text = "200";
        Assert.Equal("500", height.Text);
    }

    [Fact]
    public void Resize_KeepsEachPicturesProportionsOnlyWithTheBoxChecked()
    {
        Set("originalSize", new Size(400, 300));
        // With the box checked this also sets the width to 149 × 400 / 300 = 198, so the target is
        // 198 × 149.
        Get<TextBox>("heightTextBox").Text = "149";
        using (Bitmap first = new Bitmap(400, 300))
        using (Bitmap tall = new Bitmap(300, 400))
        {
            Assert.Equal(new Size(198, 149), ((System.Drawing.Image)Call("ResizeImage", first)).Size);
            // The tall picture keeps its own proportions from the width: 198 × 400 / 300 = 264.
            Assert.Equal(new Size(198, 264), ((System.Drawing.Image)Call("ResizeImage", tall)).Size);
            Get<CheckBox>("maintainAspectCheckBox").Checked = false;
            Assert.Equal(new Size(198, 149), ((System.Drawing.Image)Call("ResizeImage", tall)).Size);
            Get<TextBox>("widthTextBox").Text = "400";
            Get<TextBox>("heightTextBox").Text = "300";
            // With the fields equal to the first image's size, the tall picture keeps its own 300
            // × 400 even with the box unchecked.
            Assert.Equal(new Size(300, 400), ((System.Drawing.Image)Call("ResizeImage", tall)).Size);
        }
    }

    [Fact]
    public void Format_EnablesQualityOnlyForJpegAndWebP()
    {
        ComboBox format = Get<ComboBox>("formatComboBox");
        NumericUpDown quality = Get<NumericUpDown>("qualityNumericUpDown");
        format.SelectedItem = "PNG";
        Assert.False(quality.Enabled);
        format.SelectedItem = "WebP";
        Assert.True(quality.Enabled);
        format.SelectedItem = "JPEG";
        Assert.True(quality.Enabled);
    }

    [Fact]
    public void Watermark_IsDrawnWithTheChosenFontAndColour()
    {
        Set("watermarkColor", Color.Red);
        // Red text is drawn on black, so any pixel whose red channel is lit and whose green and
        // blue are zero belongs to the watermark.
        Func<float, Bitmap> draw = size =>
        {
            Set("watermarkFont", new Font(FontFamily.GenericSansSerif, size));
            using (Bitmap black = new Bitmap(300, 200))
            {
                using (Graphics g = Graphics.FromImage(black)) g.Clear(Color.Black);
                // The result is read after black is disposed, so AddWatermark has to return a
                // bitmap of its own.
                return (Bitmap)Call("AddWatermark", black, "WWW");
            }
        };
        Func<Bitmap, int> redPixels = bitmap => Enumerable.Range(0, bitmap.Width * bitmap.Height)
            .Select(i => bitmap.GetPixel(i % bitmap.Width, i / bitmap.Width))
            .Count(pixel => pixel.R > 100 && pixel.G == 0 && pixel.B == 0);
        int small = redPixels(draw(10)), large = redPixels(draw(30));
        Assert.True(small > 0);
        // Tripling the font size gives about nine times the glyph area, so a factor of 4 leaves
        // room for antialiasing.
        Assert.True(large > 4 * small, $"{large} red pixels at 30pt, {small} at 10pt");
    }

    [Fact]
    public void Preview_ShowsTheFirstInputWithTheOptionsApplied()
    {
        // The second input must not affect the preview.
        Select(Picture("first.png", 80, 60, Color.Red, ImageFormat.Png), Picture("second.png", 10, 10, Color.Blue, ImageFormat.Png));
        Get<CheckBox>("grayscaleCheckBox").Checked = true;
        Get<ComboBox>("rotationComboBox").SelectedIndex = 1;
        Call("PreviewButton_Click", null, EventArgs.Empty);
        Bitmap preview = (Bitmap)Get<PictureBox>("previewPictureBox").Image;
        // Rotation index 1 turns the 80 × 60 picture into 60 × 80, a quarter turn.
        Assert.Equal(new Size(60, 80), preview.Size);
        // Pure red gives 76 in grayscale, which matches a red weight of about 0.299 × 255.
        Assert.Equal(Color.FromArgb(76, 76, 76), preview.GetPixel(5, 5));
    }

    [Fact]
    public void Convert_AppliesEveryOptionToEachFile()
    {
        Select(Picture("wide.png", 400, 300, Color.Red, ImageFormat.Png), Picture("tall.jpg", 300, 400, Color.Red, ImageFormat.Jpeg));
        // The width of 200 makes the height 150 through the 400 × 300 first image.
        Get<TextBox>("widthTextBox").Text = "200";
        Get<CheckBox>("grayscaleCheckBox").Checked = true;
        Get<CheckBox>("removeMetadataCheckBox").Checked = true;
        Get<ComboBox>("rotationComboBox").SelectedIndex = 1;
        Get<TextBox>("watermarkTextBox").Text = "WWW";
        Get<TextBox>("prefixTextBox").Text = "new_";
        Get<ComboBox>("formatComboBox").SelectedItem = "PNG";
        Convert();

        Assert.Equal(new[] { "new_tall.png", "new_wide.png" }, Directory.GetFiles(output).Select(Path.GetFileName).OrderBy(n => n));
        Assert.Equal(new Size(150, 200), SizeOf(Path.Combine(output, "new_wide.png")));
        // The wide file becomes 200 × 150 and rotates to 150 × 200; the tall one becomes 200 × 266
        // (200 × 400 / 300, truncated) and rotates to 266 × 200.
        Assert.Equal(new Size(266, 200), SizeOf(Path.Combine(output, "new_tall.png")));
        using (Bitmap wide = new Bitmap(Path.Combine(output, "new_wide.png")))
        {
            Assert.Equal(Color.FromArgb(76, 76, 76), wide.GetPixel(5, 5));
            // It scans rows 150–199 of the grey output for some pixel brighter than the 76
            // background, which is where the watermark is expected.
            Assert.Contains(Enumerable.Range(0, 150 * 50), i => wide.GetPixel(i % 150, 150 + i / 150).R > 120);
        }
        ProgressBar progress = Get<ProgressBar>("progressBar");
        // The bar's value ends at the number of files, and the bar is hidden once the batch ends.
        Assert.Equal(2, progress.Value);
        Assert.False(progress.Visible);
        Assert.Equal("Batch conversion complete!", Status);
        Assert.Equal(Color.Green, Get<Label>("statusLabel").ForeColor);
        Assert.False(Get<NumericUpDown>("qualityNumericUpDown").Enabled);
    }

    [Fact]
    public void Convert_WritesJpegAndWebPAtTheChosenQuality()
    {
        // A fixed seed gives repeatable noise, and noise makes the size of a lossy file clearly
        // depend on quality.
        Random random = new Random(1);
        string noisy = Path.Combine(folder, "noisy.png");
        using (Bitmap bitmap = new Bitmap(120, 90))
        {
            for (int x = 0; x < 120; x++)
                for (int y = 0; y < 90; y++)
                    bitmap.SetPixel(x, y, Color.FromArgb(random.Next(256), random.Next(256), random.Next(256)));
            bitmap.Save(noisy, ImageFormat.Png);
        }
        Select(noisy, Picture("plain.png", 50, 40, Color.Green, ImageFormat.Png));
        Func<string, int, byte[]> convert = (format, quality) =>
        {
            Get<ComboBox>("formatComboBox").SelectedItem = format;
            Get<NumericUpDown>("qualityNumericUpDown").Value = quality;
            Convert();
            Assert.True(Get<NumericUpDown>("qualityNumericUpDown").Enabled);
            return File.ReadAllBytes(Path.Combine(output, format == "JPEG" ? "noisy.jpg" : "noisy.webp"));
        };
        // C# evaluates operands from left to right, so the quality-20 file is written and read
        // before the quality-90 one.
        Assert.True(convert("JPEG", 20).Length < convert("JPEG", 90).Length);
        byte[] low = convert("WebP", 20), high = convert("WebP", 90);
        Assert.True(low.Length < high.Length);
        foreach (string webp in new[] { "noisy.webp", "plain.webp" })
        {
            byte[] data = File.ReadAllBytes(Path.Combine(output, webp));
            // A WebP file is a RIFF container: "RIFF" in bytes 0–3 and "WEBP" in bytes 8–11.
            Assert.Equal("RIFF", System.Text.Encoding.ASCII.GetString(data, 0, 4));
            Assert.Equal("WEBP", System.Text.Encoding.ASCII.GetString(data, 8, 4));
        }
        Assert.Equal("Batch conversion complete!", Status);
    }

    [Fact]
    public void Convert_ReadsWebPInput()
    {
        Select(Picture("plain.png", 30, 20, Color.FromArgb(100, 150, 200), ImageFormat.Png));
        Get<ComboBox>("formatComboBox").SelectedItem = "WebP";
        Get<NumericUpDown>("qualityNumericUpDown").Value = 100;
        Convert();
        // Swapping the input for the WebP just written makes the second run decode WebP.
        Get<List<string>>("inputFiles")[0] = Path.Combine(output, "plain.webp");
        Get<ComboBox>("formatComboBox").SelectedItem = "PNG";
        Convert();
        using (Bitmap png = new Bitmap(Path.Combine(output, "plain.png")))
        {
            Assert.Equal(new Size(30, 20), png.Size);
            Color pixel = png.GetPixel(15, 10);
            // A tolerance of 8 per channel allows for lossy WebP coding even at quality 100.
            Assert.True(Math.Abs(pixel.R - 100) < 8 && Math.Abs(pixel.G - 150) < 8 && Math.Abs(pixel.B - 200) < 8, pixel.ToString());
        }
    }

    [Fact]
    public void Convert_WithoutInputsOrOutputFolder_ShowsRedStatusAndWritesNothing()
    {
        // Neither an input nor an output folder is set yet.
        Convert();
        Assert.Equal("Please select input files and an output folder.", Status);
        Get<List<string>>("inputFiles").Add(Picture("a.png", 10, 10, Color.Red, ImageFormat.Png));
        Convert();
        Assert.Equal("Please select input files and an output folder.", Status);
        Get<TextBox>("outputTextBox").Text = Path.Combine(folder, "missing");
        Convert();
        Assert.Equal("Output folder does not exist.", Status);
        Assert.Equal(Color.Red, Get<Label>("statusLabel").ForeColor);
        Assert.Empty(Directory.GetFiles(output));
        // A missing output folder is reported, not created.
        Assert.False(Directory.Exists(Path.Combine(folder, "missing")));
    }

    [Fact]
    public void Convert_KeepsCollidingNamesMetafilesAndCountsFailures()
    {
        // A text file with a .png extension cannot be decoded and must count as one failure.
        string broken = Path.Combine(folder, "broken.png");
        File.WriteAllText(broken, "not an image");
        // A 40x30 placeable WMF, in 16-bit words: a red brush and one rectangle.
        ushort[] words = { 0xCDD7, 0x9AC6, 0, 0, 0, 40, 30, 96, 0, 0, 0x5747, 1, 9, 0x300, 40, 0, 1, 7, 0, 0,
            5, 0, 0x20B, 0, 0, 5, 0, 0x20C, 30, 40, 7, 0, 0x2FC, 0, 0xFF, 0, 0, 4, 0, 0x12D, 0, 7, 0, 0x41B, 30, 40, 0, 0, 3, 0, 0 };
        string wmf = Path.Combine(folder, "drawing.wmf");
        File.WriteAllBytes(wmf, words.SelectMany(BitConverter.GetBytes).ToArray());
        // photo.png and photo.bmp both map to photo.png in the output.
        Select(Picture("photo.png", 40, 30, Color.Red, ImageFormat.Png), Picture("photo.bmp", 40, 30, Color.Blue, ImageFormat.Bmp), broken, wmf);
        Get<ComboBox>("formatComboBox").SelectedItem = "PNG";
        Convert();

        // The colliding name gets " (2)", the broken file writes nothing, and the metafile is
        // rasterised to PNG.
        Assert.Equal(new[] { "drawing.png", "photo (2).png", "photo.png" }, Directory.GetFiles(output).Select(Path.GetFileName).OrderBy(n => n));
        using (Bitmap second = new Bitmap(Path.Combine(output, "photo (2).png")))
            Assert.Equal(Color.Blue.ToArgb(), second.GetPixel(5, 5).ToArgb());
        Assert.Equal(new Size(40, 30), SizeOf(Path.Combine(output, "drawing.png")));
        // The status counts failures against the total and names each failed file without its
        // extension, followed by its error.
        Assert.StartsWith("Batch conversion complete: 1 of 4 files failed. broken: ", Status);
        Assert.Equal(Color.Red, Get<Label>("statusLabel").ForeColor);

        Get<ComboBox>("formatComboBox").SelectedItem = "EMF";
        Convert();
        Assert.Empty(Directory.GetFiles(output, "*.emf"));
        // Without an EMF encoder every file fails, and no .emf file is left behind.
        Assert.Contains("4 of 4 files failed. photo: No EMF encoder is installed; ", Status);
    }
}
