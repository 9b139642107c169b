using System;
using System.Drawing;
using System.IO;
using Xunit;

public class FormTests
{
    [Fact]
    public void Start_ShowsTitleAndIconFromAnyFolder()
    {
        Environment.CurrentDirectory = Path.GetTempPath();
        using (BatchImageConverterForm started = new BatchImageConverterForm())
        {
            Assert.Equal("Batch Image Converter", started.Text);
            Assert.Equal(new Size(32, 32), started.Icon.Size);
        }
    }
}
