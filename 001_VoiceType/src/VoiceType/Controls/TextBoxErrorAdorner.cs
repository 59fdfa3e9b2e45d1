/*
 * Draws wavy underlines under character ranges of a TextBox, as an adorner layered over it.
 * SetErrors replaces the ranges and asks for a redraw, and scroll or size changes of the text box
 * also trigger a redraw so the lines follow the text. OnRender clips to the adorner's size and
 * passes each range to DrawError, which splits it into one segment per text line using the
 * TextBox's line and character-rectangle queries. DrawWave turns each segment into a zigzag
 * stroked with one shared frozen pen. Dispose detaches both handlers and removes the adorner from
 * its adorner layer.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using VoiceType.Services;

namespace VoiceType.Controls;

public sealed class TextBoxErrorAdorner : Adorner, IDisposable
{
    /// <summary>
    /// Shared by every instance; it is frozen, so it can be reused across renders.
    /// </summary>
    private static readonly Pen ErrorPen = CreateErrorPen();

    private readonly TextBox _textBox;
    private readonly ScrollChangedEventHandler _scrollChangedHandler;
    /// <summary>
    /// Starts empty, so OnRender draws nothing until SetErrors supplies ranges.
    /// </summary>
    private IReadOnlyList<SpellingErrorRange> _errors = [];

    public TextBoxErrorAdorner(TextBox textBox) : base(textBox)
    {
        _textBox = textBox;
        // With hit testing off, mouse input reaches the text box beneath.
        IsHitTestVisible = false;
        // Kept in a field because RemoveHandler in Dispose needs this same delegate instance.
        _scrollChangedHandler = (_, _) => InvalidateVisual();
        _textBox.AddHandler(ScrollViewer.ScrollChangedEvent, _scrollChangedHandler);
        _textBox.SizeChanged += TextBox_SizeChanged;
    }

    public void SetErrors(IReadOnlyList<SpellingErrorRange> errors)
    {
        _errors = errors;
        InvalidateVisual();
    }

    protected override void OnRender(DrawingContext drawingContext)
    {
        base.OnRender(drawingContext);
        if (_errors.Count == 0 || _textBox.Text.Length == 0)
        {
            return;
        }

        // Clipping stops segments that lie partly outside the control from painting over
        // neighbouring elements.
        drawingContext.PushClip(new RectangleGeometry(new Rect(RenderSize)));
        foreach (var error in _errors)
        {
            DrawError(drawingContext, error);
        }
        drawingContext.Pop();
    }

    public void Dispose()
    {
        _textBox.RemoveHandler(ScrollViewer.ScrollChangedEvent, _scrollChangedHandler);
        _textBox.SizeChanged -= TextBox_SizeChanged;
        AdornerLayer.GetAdornerLayer(_textBox)?.Remove(this);
    }

    private void DrawError(DrawingContext drawingContext, SpellingErrorRange error)
    {
        var textLength = _textBox.Text.Length;
        // Clamping keeps ranges that no longer match the text in bounds. For example, Start 8 and
        // Length 5 on 10 characters gives 8..10, while Start 12 gives 10..10, which is skipped.
        var errorStart = Math.Clamp(error.Start, 0, textLength);
        var errorEnd = Math.Clamp(error.Start + error.Length, errorStart, textLength);
        if (errorStart >= errorEnd)
        {
            return;
        }

        var startLine = _textBox.GetLineIndexFromCharacterIndex(errorStart);
        // Using errorEnd - 1, the last included character, keeps a range that ends at a line break
        // from reaching into the next line.
        var endLine = _textBox.GetLineIndexFromCharacterIndex(errorEnd - 1);
        // A negative index means the text box could not map the character to a line, so nothing is
        // drawn.
        if (startLine < 0 || endLine < 0)
        {
            return;
        }

        for (var line = startLine; line <= endLine; line++)
        {
            var lineStart = _textBox.GetCharacterIndexFromLineIndex(line);
            var lineLength = _textBox.GetLineLength(line);
            // The error is intersected with this line. For error 5..15 over lines starting at 0
            // (length 10) and 10 (length 8), the segments are 5..10 and 10..15.
            var start = Math.Max(errorStart, lineStart);
            var end = Math.Min(errorEnd, lineStart + lineLength);
            if (start >= end)
            {
                continue;
            }

            var startRect = _textBox.GetRectFromCharacterIndex(start);
            var endRect = _textBox.GetRectFromCharacterIndex(end - 1, trailingEdge: true);

            var left = Math.Max(0, startRect.X);
            // Taking the larger of X and Right gives the trailing edge whether or not the returned
            // rectangle has width.
            var right = Math.Min(ActualWidth, Math.Max(endRect.X, endRect.Right));
            var y = Math.Max(startRect.Bottom, endRect.Bottom) - 1.5;
            // Segments narrower than one unit, or whose line is scrolled out of view vertically,
            // are skipped.
            if (right - left < 1 || y < 0 || y > ActualHeight)
            {
                continue;
            }

            DrawWave(drawingContext, left, right, y);
        }
    }

    private static void DrawWave(DrawingContext drawingContext, double left, double right, double y)
    {
        var geometry = new StreamGeometry();
        using (var context = geometry.Open())
        {
            context.BeginFigure(new Point(left, y), false, false);
            var points = new List<Point>();
            var levelUp = false;
            // The line alternates 1.25 below and above y every 2.2 units, starting below. For left
            // 10 and right 17, points fall at 12.2 (below), 14.4 (above) and 16.6 (below), then at
            // 17 on y.
            for (var x = left + 2.2; x < right; x += 2.2)
            {
                points.Add(new Point(x, y + (levelUp ? -1.25 : 1.25)));
                levelUp = !levelUp;
            }
            points.Add(new Point(right, y));
            context.PolyLineTo(points, true, false);
        }
        geometry.Freeze();
        drawingContext.DrawGeometry(null, ErrorPen, geometry);
    }

    private static Pen CreateErrorPen()
    {
        var brush = new SolidColorBrush(Color.FromRgb(244, 92, 108));
        brush.Freeze();
        var pen = new Pen(brush, 1.35);
        pen.Freeze();
        return pen;
    }

    private void TextBox_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        InvalidateVisual();
    }
}
