namespace Sordle.Views.Controls;

/// <summary>
/// A button showing its <see cref="Label"/> beside a sprite. The sprite art is not part of the
/// project, so its place is left blank.
/// </summary>
public class SpriteButton : Button
{
    public static readonly DependencyProperty LabelProperty = DependencyProperty.Register(
        nameof(Label), typeof(string), typeof(SpriteButton),
        new PropertyMetadata(null, (d, e) => ((SpriteButton)d).Content = e.NewValue));

    public SpriteButton() => Padding = new Thickness(14, 6, 14, 6);

    public string? Label
    {
        get => (string?)GetValue(LabelProperty);
        set => SetValue(LabelProperty, value);
    }

    /// <summary>The name of the sprite drawn on the button; a blank placeholder for now.</summary>
    public string? Sprite { get; set; }
}
