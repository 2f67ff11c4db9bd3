/*
 * Shows Windows toasts built from hand-assembled XML, tagging each with its presentation id in the
 * "brinorex" group. Construction installs the activation bridge so toast activations reach the
 * activation service. Errors from showing a toast are swallowed, so callers never see them.
 */
using System.Security;
using System.Text;
using BrinoRex.Core.Notifications;
namespace BrinoRex.Blazor.Services;
/// <summary>Windows toast presenter. On Windows (including MSIX) the operating system owns the notification permission prompt — the presenter cannot perform it.</summary>
public sealed class WindowsNotificationPresenter:IBrinoRexNotificationPresenter{/// <summary>Creates the presenter and connects activation events.</summary>
/// <summary>
/// Installing here means activation handling is wired before this instance can show any toast.
/// </summary>
public WindowsNotificationPresenter(IBrinoRexNotificationActivationService activationService){WindowsNotificationActivationBridge.Install(activationService);}/// <inheritdoc />
public string PresenterId=>"windows";/// <inheritdoc />
/// <summary>
/// Never consults the OS; any call that is not already cancelled returns Granted.
/// </summary>
public Task<BrinoRexNotificationPermissionState> GetPermissionStateAsync(CancellationToken cancellationToken=default){cancellationToken.ThrowIfCancellationRequested();return Task.FromResult(BrinoRexNotificationPermissionState.Granted);}/// <summary>Resolves granted: on Windows the operating system owns the permission prompt and the presenter cannot trigger it.</summary>
public Task<BrinoRexNotificationPermissionState> RequestPermissionAsync(CancellationToken cancellationToken=default){cancellationToken.ThrowIfCancellationRequested();return Task.FromResult(BrinoRexNotificationPermissionState.Granted);}
/// <inheritdoc />
public Task PresentAsync(BrinoRexNotificationPresentationRequest request,CancellationToken cancellationToken=default){cancellationToken.ThrowIfCancellationRequested();var document=new Windows.Data.Xml.Dom.XmlDocument();document.LoadXml(BuildToastXml(request));var toast=new Windows.UI.Notifications.ToastNotification(document){Tag=request.PresentationId,Group="brinorex"};try{Windows.UI.Notifications.ToastNotificationManager.CreateToastNotifier().Show(toast);}catch(Exception){/* Presentation is fail open. */}return Task.CompletedTask;}
/// <summary>
/// User text goes through SecurityElement.Escape so characters such as &lt; and &amp; cannot break
/// the XML. Only the first three actions are emitted. Each action copies the activation arguments
/// and sets actionId, overriding any existing key of that name. BuildLaunchArguments
/// percent-encodes keys and values before joining them with = and &amp;, so {"id":"a b"} with
/// action "ok" yields the pairs id=a%20b and actionId=ok.
/// </summary>
static string BuildToastXml(BrinoRexNotificationPresentationRequest request){var launch=BuildLaunchArguments(request.ActivationArguments);var builder=new StringBuilder();builder.Append("<toast launch=\"").Append(SecurityElement.Escape(launch)).Append("\"><visual><binding template=\"ToastGeneric\"><text>").Append(SecurityElement.Escape(request.Title)).Append("</text><text>").Append(SecurityElement.Escape(request.Message)).Append("</text></binding></visual>");if(request.Actions.Count>0){builder.Append("<actions>");foreach(var action in request.Actions.Take(3)){var fields=new Dictionary<string,string>(request.ActivationArguments,StringComparer.Ordinal){["actionId"]=action.Id};builder.Append("<action activationType=\"foreground\" content=\"").Append(SecurityElement.Escape(action.Label)).Append("\" arguments=\"").Append(SecurityElement.Escape(BuildLaunchArguments(fields))).Append("\"/>");}builder.Append("</actions>");}return builder.Append("</toast>").ToString();}internal static string BuildLaunchArguments(IReadOnlyDictionary<string,string> values)=>string.Join("&",values.Select(pair=>Uri.EscapeDataString(pair.Key)+"="+Uri.EscapeDataString(pair.Value)));}
