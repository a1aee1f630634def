/*
 * Draws over a TextBox to recolor each brace token, such as {Name}, whose name is in
 * TemplateSmartKeyResolver's supported set. Attach finds the box's adorner layer, picks the two
 * brushes and adds the adorner. The constructor hooks text, selection, size, layout, visibility
 * and focus events, each of which forces OnRender to redraw. OnRender places every supported token
 * at the screen rectangle of its opening brace and draws the token text over the box's own glyphs.
 * Unloaded triggers Dispose, which unhooks those events and removes the adorner from its layer.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using ADProvisioningTool.Services;

namespace ADProvisioningTool.Helpers;

internal sealed class TokenHighlightAdorner : Adorner, IDisposable
{
    /// <summary>
    /// The name must start with a letter and hold only letters and digits. "{FirstName}" matches,
    /// while "{1st}" and "{First Name}" do not.
    /// </summary>
    private static readonly Regex BraceTokenRegex = new(@"\{(?<token>[A-Za-z][A-Za-z0-9]*)\}", RegexOptions.Compiled);
    private readonly TextBox _textBox;
    private readonly Brush _tokenBrush;
    private readonly Brush _focusedTokenBrush;
    /// <summary>
    /// Case-insensitive, so "{firstname}" is highlighted when the supported set holds "FirstName".
    /// </summary>
    private readonly HashSet<string> _supportedTokenNames = new(TemplateSmartKeyResolver.SupportedTokenNames, StringComparer.OrdinalIgnoreCase);

    private TokenHighlightAdorner(TextBox textBox, Brush tokenBrush, Brush focusedTokenBrush)
        : base(textBox)
    {
        _textBox = textBox;
        _tokenBrush = tokenBrush;
        _focusedTokenBrush = focusedTokenBrush;
        // Not hit-testable, so clicks and typing reach the TextBox underneath.
        IsHitTestVisible = false;

        _textBox.TextChanged += TextBoxVisualStateChanged;
        _textBox.SelectionChanged += TextBoxVisualStateChanged;
        _textBox.SizeChanged += TextBoxVisualStateChanged;
        _textBox.LayoutUpdated += TextBoxVisualStateChanged;
        _textBox.IsVisibleChanged += TextBoxVisibilityChanged;
        _textBox.GotKeyboardFocus += TextBoxVisualStateChanged;
        _textBox.LostKeyboardFocus += TextBoxVisualStateChanged;
        _textBox.Unloaded += TextBoxUnloaded;
    }

    public static TokenHighlightAdorner? Attach(TextBox textBox, Brush? tokenBrush = null)
    {
        // The layer is null when the TextBox has no adorner layer above it in the tree. In that
        // case nothing is attached and the caller gets null.
        var layer = AdornerLayer.GetAdornerLayer(textBox);
        if (layer is null)
        {
            return null;
        }

        // The brush comes from the argument first, then the resource, then a fixed colour. The
        // focused brush has no argument and skips straight to the resource.
        var resolvedTokenBrush = tokenBrush
            ?? textBox.TryFindResource("TemplateTokenHighlightBrush") as Brush
            ?? new SolidColorBrush((Color)ColorConverter.ConvertFromString("#C38B00"));

        var focusedColorBrush = textBox.TryFindResource("TemplateTokenHighlightBrushFocused") as Brush
            ?? new SolidColorBrush((Color)ColorConverter.ConvertFromString("#E0A100"));

        var adorner = new TokenHighlightAdorner(textBox, resolvedTokenBrush, focusedColorBrush);
        layer.Add(adorner);
        return adorner;
    }

    protected override void OnRender(DrawingContext drawingContext)
    {
        base.OnRender(drawingContext);
        if (!_textBox.IsVisible)
        {
            return;
        }

        var text = _textBox.Text ?? string.Empty;
        if (string.IsNullOrEmpty(text))
        {
            return;
        }

        var isFocused = _textBox.IsKeyboardFocused;

        foreach (Match match in BraceTokenRegex.Matches(text))
        {
            if (!match.Success)
            {
                continue;
            }

            var tokenName = match.Groups["token"].Value;
            // Unsupported names are skipped and show only in the box's normal text colour.
            if (!_supportedTokenNames.Contains(tokenName))
            {
                continue;
            }

            // The rectangle is for the character at the opening brace. An empty rectangle means no
            // position is available, so the token is not drawn.
            var tokenRect = _textBox.GetRectFromCharacterIndex(match.Index);
            if (tokenRect.IsEmpty)
            {
                continue;
            }

            // The textbox's own font and DPI are used so the drawn glyphs land exactly over the
            // original characters.
            var typeface = new Typeface(
                _textBox.FontFamily,
                _textBox.FontStyle,
                _textBox.FontWeight,
                _textBox.FontStretch);
            var pixelPerDip = VisualTreeHelper.GetDpi(_textBox).PixelsPerDip;

            var tokenColor = isFocused ? _focusedTokenBrush : _tokenBrush;
            var formatted = new FormattedText(
                match.Value,
                CultureInfo.CurrentUICulture,
                _textBox.FlowDirection,
                typeface,
                _textBox.FontSize,
                tokenColor,
                pixelPerDip);

            if (isFocused)
            {
                // The clone gives a modifiable copy, so the shared and possibly frozen brush keeps
                // its opacity.
                var focusPass = tokenColor.Clone();
                focusPass.Opacity = 0.18;
                var focusPassFormatted = new FormattedText(
                    match.Value,
                    CultureInfo.CurrentUICulture,
                    _textBox.FlowDirection,
                    typeface,
                    _textBox.FontSize,
                    focusPass,
                    pixelPerDip);
                // While focused, a faint copy is drawn 0.4 units lower before the main text,
                // giving a soft shadow.
                drawingContext.DrawText(focusPassFormatted, new Point(tokenRect.Left, tokenRect.Top + 0.4));
            }

            drawingContext.DrawText(formatted, tokenRect.TopLeft);
        }
    }

    /// <summary>
    /// This undoes every subscription made in the constructor. Parent is null after removal, so a
    /// second call does not remove anything again.
    /// </summary>
    public void Dispose()
    {
        _textBox.TextChanged -= TextBoxVisualStateChanged;
        _textBox.SelectionChanged -= TextBoxVisualStateChanged;
        _textBox.SizeChanged -= TextBoxVisualStateChanged;
        _textBox.LayoutUpdated -= TextBoxVisualStateChanged;
        _textBox.IsVisibleChanged -= TextBoxVisibilityChanged;
        _textBox.GotKeyboardFocus -= TextBoxVisualStateChanged;
        _textBox.LostKeyboardFocus -= TextBoxVisualStateChanged;
        _textBox.Unloaded -= TextBoxUnloaded;

        var parentLayer = Parent as AdornerLayer;
        parentLayer?.Remove(this);
    }

    private void TextBoxVisualStateChanged(object? sender, EventArgs e)
    {
        InvalidateVisual();
    }

    private void TextBoxVisibilityChanged(object? sender, DependencyPropertyChangedEventArgs e)
    {
        InvalidateVisual();
    }

    /// <summary>
    /// Once unloaded, the adorner is gone, and a reloaded TextBox needs Attach again to get
    /// highlighting.
    /// </summary>
    private void TextBoxUnloaded(object? sender, RoutedEventArgs e)
    {
        Dispose();
    }
}
