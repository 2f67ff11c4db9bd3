/*
 * Draws a value as a one-dimensional barcode by turning it into a run of module widths (Code 39 or
 * a per-bit binary scheme), converting those widths into alternating bar and space positions, and
 * rendering each bar as an SVG rect inside a labelled figure. The viewBox is measured in module
 * units and stretches to the element's size, and an optional caption shows the raw value.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using System.Collections.Generic;

namespace BrinoRex.Blazor.Components;

public class SxBarcode : SxComponentBase
{
    [Parameter]
    public string AriaLabel { get; set; }

    [Parameter]
    public string Value { get; set; } = "";

    [Parameter]
    public int Height { get; set; } = 72;

    [Parameter]
    public bool ShowValue { get; set; } = true;

    [Parameter]
    public SxBarcodeSymbology Symbology { get; set; }

    /// <summary>
    /// A null AriaLabel falls back to text built from Value, while an empty AriaLabel is kept as
    /// given.
    /// </summary>
    private string EffectiveAriaLabel => AriaLabel ?? $"Barcode {Value}";

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        // The lazy iterator is materialized once because the length check, the width maximum and
        // the loop below all need it.
        var bars = GetBars().ToArray();
        // The width is the furthest right edge of any bar, so trailing spaces add nothing, and
        // with no bars it is 1, which avoids a zero-width viewBox.
        var width = bars.Length == 0 ? 1 : bars.Max(static bar => bar.X + bar.Width);
        // Heights below 24 are raised to 24, so Height 10 gives 24.
        var height = Math.Max(24, Height);
        __builder.OpenElement(0, "figure");
        __builder.AddAttribute(1, "id", Id);
        __builder.AddAttribute(2, "class", GetRootClass());
        __builder.AddAttribute(3, "style", CombineStyle());
        __builder.AddAttribute(4, "title", Title);
        __builder.AddAttribute(5, "role", "img");
        __builder.AddAttribute(6, "aria-label", EffectiveAriaLabel);
        __builder.AddMultipleAttributes(7, AdditionalAttributes);
        __builder.AddAttribute(8, "brinorex-blazor");
        __builder.OpenElement(9, "svg");
        __builder.AddAttribute(10, "class", "sx-barcode__svg");
        __builder.AddAttribute(11, "viewBox", $"0 0 {width} {height}");
        __builder.AddAttribute(12, "preserveAspectRatio", "none");
        __builder.AddAttribute(13, "aria-hidden", "true");
        __builder.AddAttribute(14, "focusable", "false");
        __builder.AddAttribute(15, "brinorex-blazor");
        foreach (var bar in bars)
        {
            // Sequence numbers 16 to 21 repeat for every bar, as Blazor expects for elements
            // emitted in a loop.
            __builder.OpenElement(16, "rect");
            __builder.AddAttribute(17, "x", bar.X);
            __builder.AddAttribute(18, "y", "0");
            __builder.AddAttribute(19, "width", bar.Width);
            __builder.AddAttribute(20, "height", height);
            __builder.AddAttribute(21, "brinorex-blazor");
            __builder.CloseElement();
        }
        __builder.CloseElement();
        if (ShowValue)
        {
            __builder.OpenElement(22, "figcaption");
            __builder.AddAttribute(23, "class", "sx-barcode__text");
            __builder.AddAttribute(24, "brinorex-blazor");
            __builder.AddContent(25, Value);
            __builder.CloseElement();
        }
        __builder.CloseElement();
    }

    private string GetRootClass() =>
        CombineClass("sx-barcode", IsDisabled ? "sx-is-disabled" : null);

    private IEnumerable<BarcodeBar> GetBars()
    {
        var modules = Symbology == SxBarcodeSymbology.Code39
            ? EncodeCode39(Value)
            : EncodeBinary(Value);
        // Widths alternate bar, space, bar, starting with a bar; only bars are yielded, each at
        // the sum of all earlier widths.
        var x = 0; var draw = true;
        foreach (var width in modules)
        {
            if (draw) yield return new BarcodeBar(x, width);
            x += width; draw = !draw;
        }
    }

    private static IEnumerable<int> EncodeBinary(string value)
    {
        yield return 2; yield return 1;
        foreach (var ch in value ?? "")
        {
            // A 1 bit gives a bar of 2 and a 0 bit a bar of 1, each followed by a space of 1, so
            // 'A' (01000001) gives bars 1,2,1,1,1,1,1,2.
            var bits = Convert.ToString(ch, 2).PadLeft(8, '0');
            foreach (var bit in bits) { yield return bit == '1' ? 2 : 1; yield return 1; }
        }
        yield return 2;
    }

    private static IEnumerable<int> EncodeCode39(string value)
    {
        // The input is uppercased, characters outside the allowed set are dropped, and asterisks
        // are added at both ends as start and stop characters.
        var text = "*" + new string((value ?? "").ToUpperInvariant().Where(IsCode39Char).ToArray()) + "*";
        foreach (var ch in text)
        {
            foreach (var width in Code39(ch)) yield return width;
            // A pattern has nine elements that start and end with a bar, so this narrow space
            // keeps the bar/space alternation in step for the next character.
            yield return 1;
        }
    }

    private static bool IsCode39Char(char ch) =>
        char.IsLetterOrDigit(ch) || ch is ' ' or '-' or '.' or '$' or '/' or '+' or '%' or '*';

    private static IEnumerable<int> Code39(char ch)
    {
        var pattern = ch switch
        {
            '0' => "nnnwwnwnn", '1' => "wnnwnnnnw", '2' => "nnwwnnnnw", '3' => "wnwwnnnnn", '4' => "nnnwwnnnw", '5' => "wnnwwnnnn", '6' => "nnwwwnnnn", '7' => "nnnwnnwnw", '8' => "wnnwnnwnn", '9' => "nnwwnnwnn",
            'A' => "wnnnnwnnw", 'B' => "nnwnnwnnw", 'C' => "wnwnnwnnn", 'D' => "nnnnwwnnw", 'E' => "wnnnwwnnn", 'F' => "nnwnwwnnn", 'G' => "nnnnnwwnw", 'H' => "wnnnnwwnn", 'I' => "nnwnnwwnn", 'J' => "nnnnwwwnn",
            'K' => "wnnnnnnww", 'L' => "nnwnnnnww", 'M' => "wnwnnnnwn", 'N' => "nnnnwnnww", 'O' => "wnnnwnnwn", 'P' => "nnwnwnnwn", 'Q' => "nnnnnnwww", 'R' => "wnnnnnwwn", 'S' => "nnwnnnwwn", 'T' => "nnnnwnwwn",
            'U' => "wwnnnnnnw", 'V' => "nwwnnnnnw", 'W' => "wwwnnnnnn", 'X' => "nwnnwnnnw", 'Y' => "wwnnwnnnn", 'Z' => "nwwnwnnnn",
            '-' => "nwnnnnwnw", '.' => "wwnnnnwnn", ' ' => "nwwnnnwnn", '$' => "nwnwnwnnn", '/' => "nwnwnnnwn", '+' => "nwnnnwnwn", '%' => "nnnwnwnwn", '*' => "nwnnwnwnn", _ => "nwnnwnwnn"
        };
        // Wide elements are 3 units and narrow ones 1, so '0', with three wide elements, spans 15
        // units.
        foreach (var c in pattern) yield return c == 'w' ? 3 : 1;
    }

    private readonly record struct BarcodeBar(int X, int Width);
}
