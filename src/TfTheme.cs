/*
 * Holds the workbench's colour schemes: one colour each for window chrome, list rows, selection,
 * title bar, faceplate, knobs and display. Five base schemes are written out once, and Variant
 * copies each field by field into a new instance, so All holds ten: the base ids unchanged with
 * FullFace false, and the base ids plus 10 with FullFace true. ById finds a scheme by id and falls
 * back to DefaultId, so an unknown stored StyleId such as 7 yields "Medium Gray 1". The order in
 * Base does not follow id order, so code must look schemes up by Id and not by position.
 */
using System.Linq;
using Avalonia;
using Avalonia.Media;
using Avalonia.Styling;
namespace TimeFactorWorkbench;

/// <summary>
/// Panel-wide colour schemes, each in two variants that differ in how the faceplate is drawn.
/// </summary>
public sealed class TfTheme
{
    /// <summary>
    /// Matched by ById and kept in TfSettings.StyleId; the second variant adds 10, so base ids must
    /// stay below 10 or the two sets would collide.
    /// </summary>
    public int Id;
    /// <summary>
    /// Variant appends " 1" or " 2", giving names such as "Steel Blue 2".
    /// </summary>
    public string Name;
    /// <summary>
    /// Copied unchanged into both variants; among the bases only Windows Dark sets it.
    /// </summary>
    public bool Dark;
    /// <summary>
    /// Left false in Base; Variant sets it, so only the ids 10-14 are true.
    /// </summary>
    public bool FullFace;

    // --- chrome -----------------------------------------------------------
    public Color Window, Panel, Button, Text, Accent, Row1, Row2, Selected, SelectedText,
                 TitleBar, TitleText, Face, FaceText,
                 KnobBody, KnobTrack, KnobArc, Display, DisplayText, DisplayText2;

    /// <summary>
    /// Variant does not copy this field, so each instance gets this same value from its own
    /// initializer and not from its base.
    /// </summary>
    public Color Danger = Color.Parse("#C42B1C");

    /// <summary>
    /// Eight-digit literals such as "#33000000" carry a leading alpha byte. A malformed literal
    /// would throw while the static arrays are being built, which happens on the type's first use.
    /// </summary>
    static Color C(string hex) => Color.Parse(hex);

    // Base schemes (variant 1).
    static readonly TfTheme[] Base =
    {
        new() { Id = 0, Name = "Light Gray",
            Window=C("#F3F3F3"), Panel=C("#FBFBFB"), Button=C("#FFFFFF"), Text=C("#1B1B1B"),
            Accent=C("#0067C0"), Row1=C("#FFFFFF"), Row2=C("#F5F5F5"),
            Selected=C("#CCE4F7"), SelectedText=C("#1B1B1B"),
            TitleBar=C("#FBFBFB"), TitleText=C("#1B1B1B"),
            Face=C("#B9BFC7"), FaceText=C("#1B1B1B"),
            KnobBody=C("#1A1A1A"), KnobTrack=C("#33000000"), KnobArc=C("#0067C0"),
            Display=C("#141414"), DisplayText=C("#FF9F43"), DisplayText2=C("#FFD8A8") },

        new() { Id = 1, Name = "Medium Gray",   // the default
            Window=C("#E6E6E6"), Panel=C("#CCCCCC"), Button=C("#F4F4F4"), Text=C("#111111"),
            Accent=C("#0067C0"), Row1=C("#BBBBBB"), Row2=C("#C3C3C3"),
            Selected=C("#0067C0"), SelectedText=C("#FFFFFF"),
            TitleBar=C("#CCCCCC"), TitleText=C("#111111"),
            Face=C("#7D848D"), FaceText=C("#FFFFFF"),
            KnobBody=C("#1A1A1A"), KnobTrack=C("#55FFFFFF"), KnobArc=C("#FFFFFF"),
            Display=C("#141414"), DisplayText=C("#FF9F43"), DisplayText2=C("#FFD8A8") },

        new() { Id = 3, Name = "Steel Blue",
            Window=C("#DDE3EA"), Panel=C("#C9D3DE"), Button=C("#F3F6F9"), Text=C("#18222E"),
            Accent=C("#24476E"), Row1=C("#BCC8D5"), Row2=C("#C4CFDB"),
            Selected=C("#24476E"), SelectedText=C("#FFFFFF"),
            TitleBar=C("#C9D3DE"), TitleText=C("#18222E"),
            Face=C("#24476E"), FaceText=C("#FFFFFF"),
            KnobBody=C("#1A1A1A"), KnobTrack=C("#55FFFFFF"), KnobArc=C("#FFFFFF"),
            Display=C("#141414"), DisplayText=C("#FF9F43"), DisplayText2=C("#FFD8A8") },

        new() { Id = 4, Name = "Windows Blue",
            Window=C("#F3F3F3"), Panel=C("#FBFBFB"), Button=C("#FFFFFF"), Text=C("#1B1B1B"),
            Accent=C("#0067C0"), Row1=C("#FFFFFF"), Row2=C("#F5F5F5"),
            Selected=C("#CCE4F7"), SelectedText=C("#1B1B1B"),
            TitleBar=C("#0067C0"), TitleText=C("#FFFFFF"),
            Face=C("#1E56B3"), FaceText=C("#FFFFFF"),
            KnobBody=C("#1A1A1A"), KnobTrack=C("#55FFFFFF"), KnobArc=C("#FFFFFF"),
            Display=C("#141414"), DisplayText=C("#FF9F43"), DisplayText2=C("#FFD8A8") },

        new() { Id = 2, Name = "Windows Dark", Dark = true,
            Window=C("#202020"), Panel=C("#2B2B2B"), Button=C("#373737"), Text=C("#FFFFFF"),
            Accent=C("#4CC2FF"), Row1=C("#272727"), Row2=C("#2D2D2D"),
            Selected=C("#3D4A57"), SelectedText=C("#FFFFFF"),
            TitleBar=C("#2B2B2B"), TitleText=C("#FFFFFF"),
            Face=C("#3A3A3A"), FaceText=C("#FFFFFF"),
            KnobBody=C("#1A1A1A"), KnobTrack=C("#40FFFFFF"), KnobArc=C("#4CC2FF"),
            Display=C("#0E0E0E"), DisplayText=C("#FF9F43"), DisplayText2=C("#FFD8A8") },
    };

    // A copy of a scheme with a name suffix, an id offset and its own faceplate mode.
    static TfTheme Variant(TfTheme t, string suffix, int idOffset, bool fullFace)
        => new TfTheme
        {
            Id = t.Id + idOffset, Name = t.Name + suffix, Dark = t.Dark,
            FullFace = fullFace,
            Window = t.Window, Panel = t.Panel, Button = t.Button, Text = t.Text,
            Accent = t.Accent, Row1 = t.Row1, Row2 = t.Row2,
            Selected = t.Selected, SelectedText = t.SelectedText,
            TitleBar = t.TitleBar, TitleText = t.TitleText,
            Face = t.Face, FaceText = t.FaceText,
            KnobBody = t.KnobBody, KnobTrack = t.KnobTrack, KnobArc = t.KnobArc,
            Display = t.Display, DisplayText = t.DisplayText, DisplayText2 = t.DisplayText2,
        };

    /// <summary>
    /// Ten schemes: five bases, each in two variants ("1" and "2", the latter with a full face).
    /// Ids 0-4 and 10-14.
    /// </summary>
    public static readonly TfTheme[] All = Base.Select(t => Variant(t, " 1", 0, false))
                                               .Concat(Base.Select(t => Variant(t, " 2", 10, true))).ToArray();

    /// <summary>
    /// TfSettings.StyleId starts at this value and ById falls back to it, so it must match an Id
    /// that exists in All.
    /// </summary>
    public const int DefaultId = 1;

    // --- lookups ----------------------------------------------------------
    public static TfTheme ById(int id) => All.FirstOrDefault(t => t.Id == id) ?? All.First(t => t.Id == DefaultId);
}
