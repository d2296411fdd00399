using System.Threading.Tasks;
using Avalonia.Headless.XUnit;
using Xunit;
using static TimeFactorWorkbench.Tests.Ui;

namespace TimeFactorWorkbench.Tests;

public class MainWindowTests
{
    [AvaloniaFact]
    public async Task Connects_to_the_pedal_and_shows_its_sound()
    {
        TestApp.FreshHome();
        var (window, pedal) = await OpenWithPedal();
        Assert.Equal("Connected", window.TxtConnected.Text);
        Assert.Equal(pedal.EditBuffer.Name, Field<Avalonia.Controls.TextBlock>(window, "TxtPatchName").Text);
        window.Close();
    }
}
