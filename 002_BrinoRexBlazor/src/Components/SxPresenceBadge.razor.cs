/*
 * Renders a presence indicator: an outer div exposed to assistive technology as an image with a
 * status label, and an inner dot. The status enum name sets a modifier class, and out of office
 * adds a class and an overlay element inside the dot.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace BrinoRex.Blazor.Components;

public class SxPresenceBadge : SxComponentBase
{
	/// <summary>Current presence status.</summary>
	[Parameter] public PresenceStatus Status { get; set; }

	/// <summary>When true, renders the out-of-office overlay on the status dot.</summary>
	[Parameter] public bool OutOfOffice { get; set; }

	/// <summary>
	/// The accessible label appends the out-of-office note to the enum name, e.g. status X with
	/// OutOfOffice set gives "X, out of office".
	/// </summary>
	private string StatusLabel => OutOfOffice ? $"{Status}, out of office" : Status.ToString();

	protected override void BuildRenderTree(RenderTreeBuilder builder)
	{
		builder.OpenElement(0, "div");
		builder.AddAttribute(1, "id", Id);
		builder.AddAttribute(2, "class", GetClass());
		builder.AddAttribute(3, "style", CombineStyle());
		builder.AddAttribute(4, "title", Title);
		builder.AddAttribute(5, "role", "img");
		builder.AddAttribute(6, "aria-label", StatusLabel);
		builder.AddMultipleAttributes(7, AdditionalAttributes);
		builder.AddAttribute(8, "brinorex-blazor");

		builder.OpenElement(9, "div");
		builder.AddAttribute(10, "class", "sx-presence-badge-inner");
		builder.AddAttribute(11, "brinorex-blazor");
		if (OutOfOffice)
		{
			builder.AddMarkupContent(12, "<div class=\"sx-presence-badge-ooo\" brinorex-blazor></div>");
		}
		builder.CloseElement();

		builder.CloseElement();
	}

	private string GetClass()
	{
		var classes = new[]
		{
			"sx-presence-badge",
			$"sx-presence-status--{Status.ToString().ToLower()}",
			OutOfOffice ? "sx-is-ooo" : null
		};
		return CombineClass(classes);
	}
}
