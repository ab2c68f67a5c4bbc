/*
 * Exposes the application delegate's Interface Builder connections to the Objective-C runtime: one
 * outlet stored in an Objective-C instance variable, and a set of action selectors the nib can
 * target. Each action with a body passes its sender unchanged to the delegate method of the same
 * name without the leading underscores. The two actions with empty bodies do nothing when fired.
 */
using Monobjc;
using Monobjc.AppKit;
using Monobjc.Foundation;
using Monobjc.ApplicationServices;

using PrivoLix.StyleGuard.Core;
using Monobjc.WebKit;
using System.Net.NetworkInformation;
using System.Security;

namespace StyleGuard
{
    /// <summary>
    /// This is the main class of the application
    /// </summary>
	public partial class AppDelegate : NSObject, IFileChooser, INSNibAwaking
	{
		#region IInterfaceBuilder

        #region outlets

        /// <summary>
        /// The getter and setter both use the instance variable named "windowView", so a nib
        /// connection and this property read and write the same storage.
        /// </summary>
        [ObjectiveCIVar("windowView"), IBOutlet]
        public virtual AppWindowFrame windowView
        {
            get { return this.GetInstanceVariable<AppWindowFrame>("windowView"); }
            set { this.SetInstanceVariable<AppWindowFrame>("windowView", value); }
        }

        #endregion outlets

        #region actions

        /// <summary>
        /// Fired when user wants to download the reference collection
        /// </summary>
        [ObjectiveCMessage("downloadCollection:")]
        [IBAction()]
        public virtual void __DownloadCollection(Id sender) { }

        /// <summary>
        /// Empty body: a control wired to this selector gets no reaction.
        /// </summary>
        [ObjectiveCMessage("refCollectionChanged:")]
        [IBAction()]
        public virtual void __RefCollectionChanged(Id sender) { }

        #endregion actions
        /// <summary>
        /// The selector string, not the C# method name, is what the nib connection must match.
        /// </summary>
        [ObjectiveCMessage("noProxyActivate:")]
        [IBAction]
        public virtual void __NoProxyActivate(Id sender)
        {
            this.NoProxyActivate(sender);
        }

        [ObjectiveCMessage("noProxyCopyUrl:")]
        [IBAction]
        public virtual void __NoProxyCopyUrl(Id sender)
        {
            this.NoProxyCopyUrl(sender);
        }
		
		#endregion

        /// <summary>
        /// Like the other forwarding actions, it adds no logic of its own, so behaviour lives
        /// entirely in WindowAction.
        /// </summary>
        [ObjectiveCMessage("windowAction:")]
        [IBAction]
        public virtual void __WindowAction(Id sender)
        {
            this.WindowAction(sender);
        }

        [ObjectiveCMessage("uninstallStyleGuard:")]
        [IBAction]
        public virtual void __UninstallStyleGuard(Id sender)
        {
            this.UninstallStyleGuard(sender);
        }

        [ObjectiveCMessage("segmentChanged:")]
        [IBAction]
        public virtual void __SegmentChanged(Id sender)
        {
            this.SegmentChanged(sender);
        }
	}
}
