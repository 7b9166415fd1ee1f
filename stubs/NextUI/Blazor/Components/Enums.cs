// Stand-in for the NextUI component enums (ButtonAppearance, ControlSize, TypographyVariant):
// the values the pages pass.
namespace NextUI.Blazor.Components;

public enum ButtonAppearance
{
    Primary,
    Secondary,
    Subtle,
    Ghost,
    Transparent,
}

public enum ControlSize
{
    Small,
}

public enum TypographyVariant
{
    Subtitle2,
}
