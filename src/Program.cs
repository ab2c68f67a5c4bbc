using Monobjc;
using Monobjc.AppKit;

namespace StyleGuard
{
    class Program
    {
        static void Main(string[] args)
        {
			// Load the frameworks we need
			// We also want to load the ScriptingBridge to let NSBundle find the necesseray classes
			ObjectiveCRuntime.LoadFramework("AppKit");
			ObjectiveCRuntime.LoadFramework("Foundation");
			ObjectiveCRuntime.LoadFramework("ScriptingBridge");
			ObjectiveCRuntime.LoadFramework("WebKit");
			
			// Bootstrap the .NET <=> Objective-C bridge
			ObjectiveCRuntime.Initialize();
			
			// Bootstrap the Cocoa Framework (with the .nib file from the Interface Builder)
			NSApplication.Bootstrap();
			// The nib must be loaded after Bootstrap and before RunApplication so its outlets and
			// actions are connected when the loop starts.
			NSApplication.LoadNib("MainMenu.nib");
			
			// And launch the application
			// This is equivalent to the main() C function in an Cocoa application
			NSApplication.RunApplication();
	    }
    }
}
