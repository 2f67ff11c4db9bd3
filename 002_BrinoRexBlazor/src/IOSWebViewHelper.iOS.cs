using Foundation;
using UIKit;
using WebKit;

namespace BrinoRex.Blazor;
/// <summary>
/// Static helper for the iOS WKWebView that hosts the Blazor UI; it holds no state, so calling
/// Configure twice adds the constraints and the user script twice.
/// </summary>
public static class IOSWebViewHelper
{
	public static void Configure(WKWebView wk)
	{
		// Extend WebView to full screen — disable safe area content inset
		wk.ScrollView.ContentInsetAdjustmentBehavior = UIScrollViewContentInsetAdjustmentBehavior.Never;

		// Prevent the WebView from respecting safe area layout margins
		wk.InsetsLayoutMarginsFromSafeArea = false;

		// Pin WebView edges to the parent view to achieve true full-screen
		var parent = wk.Superview;
		// With no superview yet, no constraints are added and the view keeps its current frame.
		if (parent is not null)
		{
			// Autoresizing-mask constraints would conflict with the edge anchors below.
			wk.TranslatesAutoresizingMaskIntoConstraints = false;

			wk.TopAnchor.ConstraintEqualTo(parent.TopAnchor).Active = true;
			wk.BottomAnchor.ConstraintEqualTo(parent.BottomAnchor).Active = true;
			wk.LeadingAnchor.ConstraintEqualTo(parent.LeadingAnchor).Active = true;
			wk.TrailingAnchor.ConstraintEqualTo(parent.TrailingAnchor).Active = true;
		}

		// Runs at document end on each main-frame load, adding the 'sx-mobile' class to the root
		// element for mobile styles.
		var cssScript = new WKUserScript(
			new NSString("document.documentElement.classList.add('sx-mobile');"),
			WKUserScriptInjectionTime.AtDocumentEnd,
			forMainFrameOnly: true);
		wk.Configuration.UserContentController.AddUserScript(cssScript);
	}
}
