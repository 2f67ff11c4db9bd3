/*
 * Mirrors the count of active notifications onto the Windows app badge, then saves the same state
 * to a file keyed by the app's identity.
 */
using BrinoRex.Core.Notifications;
#pragma warning disable CS1591
namespace BrinoRex.Blazor.Services;
/// <summary>
/// A positive ActiveCount is capped at 99 on the badge, so 150 shows 99, and zero or less clears
/// it. InvalidOperationException or COMException from the badge is ignored so the state file is
/// still written. The app id is the package name, or the process's friendly name when there is no
/// package identity.
/// </summary>
public sealed class WindowsNotificationGlobalEntryPresenter:IBrinoRexNotificationGlobalEntryPresenter{public string EntryId=>"windows-taskbar-badge";public async Task UpdateAsync(BrinoRexNotificationGlobalEntryState state,CancellationToken cancellationToken=default){cancellationToken.ThrowIfCancellationRequested();try{if(state.ActiveCount>0){var document=new Windows.Data.Xml.Dom.XmlDocument();document.LoadXml($"<badge value=\"{Math.Min(state.ActiveCount,99)}\"/>");Windows.UI.Notifications.BadgeUpdateManager.CreateBadgeUpdaterForApplication().Update(new Windows.UI.Notifications.BadgeNotification(document));}else{Windows.UI.Notifications.BadgeUpdateManager.CreateBadgeUpdaterForApplication().Clear();}}catch(Exception exception)when(exception is InvalidOperationException or System.Runtime.InteropServices.COMException){}await WriteStateAsync(state,cancellationToken).ConfigureAwait(false);}static Task<string> WriteStateAsync(BrinoRexNotificationGlobalEntryState state,CancellationToken cancellationToken)=>BrinoRexNotificationGlobalEntryStateFile.WriteAsync(state,GetAppId(),cancellationToken);static string GetAppId(){try{return Windows.ApplicationModel.Package.Current.Id.Name;}catch(InvalidOperationException){return AppDomain.CurrentDomain.FriendlyName;}}}
#pragma warning restore CS1591
