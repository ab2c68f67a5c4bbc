/*
 * Switches the main window between a narrow single-page layout (290x620) and a wide two-page
 * layout (750x650). TogglePage flips isSinglePageView first, then the branch for the new mode sets
 * the window size, background image, segment image, and the positions of the controls and the two
 * content views. Each control is shifted by a fixed offset, and the other branch reverses that
 * offset, so the two branches must stay in step. If the resized window runs off the right edge of
 * the screen, it is moved back on screen. When the match list is showing, its HTML is rebuilt and
 * shown again for the new layout.
 */
using System;
using Monobjc;
using Monobjc.Foundation;
using Monobjc.AppKit;
using PrivoLix.StyleGuard.Core;
using Monobjc.WebKit;

namespace StyleGuard
{
	//The AppDelegate is the main object for the Application
	//It lives for the entire lifetime of the application - always make sure
	//    to initialize anything that needs to be early on
	//    ** Make sure there is only one in your entire application
	public partial class AppDelegate : NSObject, IFileChooser
	{
		#region Private Methods
		/// <summary>
		/// The animate flag is passed to the window resize and picks whether controls move through
		/// their Animator proxies or are set directly. The two inner branches set the same frames
		/// and must be kept identical.
		/// </summary>
		private void TogglePage(bool animate)
		{
			// The flag is flipped before the branch, so the branch describes the layout being
			// entered, not the one being left.
			isSinglePageView = !isSinglePageView;
			if(isSinglePageView)
			{
				// MinSize and MaxSize are both set to this size, which pins the window at a fixed
				// size so the user cannot resize it.
				NSSize size = NSSize.NSMakeSize(290f,620f);
				this.window.MaxSize = size;
				this.window.MinSize = size;

				windowView.BackgroundImageFileName = "bgBookRedSingleWhite.png";
				mainSegment.SetImageForSegment(Util.GetImage("main_double.png"), 0);

				// Screen width is taken from the main screen's frame. The check below uses the
				// window frame from before the shrink, so a window whose wide frame touched the
				// right edge is still moved.
				float currentScreenWidth = NSScreen.MainScreen.Frame.MaxX - NSScreen.MainScreen.Frame.MinX;
				bool needToMoveWindow = false;
				if(this.window.Frame.MaxX >= currentScreenWidth)
					needToMoveWindow = true;
				// The origin is kept and only the size changes, so the window shrinks or grows
				// from its bottom-left corner.
				NSRect rct = NSRect.NSMakeRect(this.window.Frame.origin.x, this.window.Frame.origin.y,size.width,size.height);
				this.window.SetFrameDisplayAnimate(rct,false,animate);

				if(animate)
				{
					this.windowView.Animator.SetFrameSize(size);

					// Close and minimize move 10 points left here and 10 points right in the
					// two-page branch. Toggling twice returns them to where they started.
					btnClose.Animator.Frame = NSRect.NSMakeRect(btnClose.Frame.origin.x-10,btnClose.Frame.origin.y,btnClose.Frame.size.width,btnClose.Frame.size.height);
					btnMinimize.Animator.Frame = NSRect.NSMakeRect(btnMinimize.Frame.origin.x-10,btnMinimize.Frame.origin.y,btnMinimize.Frame.size.width,btnMinimize.Frame.size.height);

					// Each status control is placed from the one before it: progressView sits 40
					// points right of btnMinimize, imgStatus 20 right of progressView, and
					// progressMeter 20 right of imgStatus. This order must be kept, because each
					// line reads the frame just set above it.
					progressView.Frame = NSRect.NSMakeRect(btnMinimize.Frame.origin.x+btnMinimize.Frame.size.width+40,progressView.Frame.origin.y,progressView.Frame.size.width,progressView.Frame.size.height);
					imgStatus.Animator.Frame = NSRect.NSMakeRect(progressView.Frame.origin.x+progressView.Frame.size.width+20,imgStatus.Frame.origin.y,imgStatus.Frame.size.width,imgStatus.Frame.size.height);
					progressMeter.Animator.Frame = NSRect.NSMakeRect(imgStatus.Frame.origin.x+imgStatus.Frame.size.width+20,progressMeter.Frame.origin.y,progressMeter.Frame.size.width,progressMeter.Frame.size.height);


					// The single-page layout uses row height 8, and the two-page layout uses 16.
					this.indexTable.RowHeight = 8;
					this.imgBeta.Animator.IsHidden = true;

					// The fixed frames here assume the 290x620 content size. For example, view1
					// spans x 20 to 270 and y 435 to 565, and lblTitle starts at y 565, directly
					// above it.
					this.lblTitle.Animator.Frame = NSRect.NSMakeRect(38,565,208,25);

					this.view1.Animator.Frame = NSRect.NSMakeRect(20,435,250,130);
					this.view2.Animator.Frame = NSRect.NSMakeRect(20,50,250,380);
					// mainSegment moves 24 points and viewSegment 40, undone by the matching
					// offsets in the two-page branch.
					mainSegment.Animator.Frame = NSRect.NSMakeRect(mainSegment.Frame.origin.x - 24, mainSegment.Frame.origin.y, mainSegment.Frame.size.width, mainSegment.Frame.size.height);
					viewSegment.Animator.Frame = NSRect.NSMakeRect(viewSegment.Frame.origin.x - 40, viewSegment.Frame.origin.y, viewSegment.Frame.size.width, viewSegment.Frame.size.height);
				}
				else
				{
					this.windowView.SetFrameSize(size);

					btnClose.Frame = NSRect.NSMakeRect(btnClose.Frame.origin.x-10,btnClose.Frame.origin.y,btnClose.Frame.size.width,btnClose.Frame.size.height);
					btnMinimize.Frame = NSRect.NSMakeRect(btnMinimize.Frame.origin.x-10,btnMinimize.Frame.origin.y,btnMinimize.Frame.size.width,btnMinimize.Frame.size.height);

					progressView.Frame = NSRect.NSMakeRect(btnMinimize.Frame.origin.x+btnMinimize.Frame.size.width+40,progressView.Frame.origin.y,progressView.Frame.size.width,progressView.Frame.size.height);
					imgStatus.Frame = NSRect.NSMakeRect(progressView.Frame.origin.x+progressView.Frame.size.width+20,imgStatus.Frame.origin.y,imgStatus.Frame.size.width,imgStatus.Frame.size.height);
					progressMeter.Frame = NSRect.NSMakeRect(imgStatus.Frame.origin.x+imgStatus.Frame.size.width+20,progressMeter.Frame.origin.y,progressMeter.Frame.size.width,progressMeter.Frame.size.height);


					this.indexTable.RowHeight = 8;
					this.imgBeta.IsHidden = true;

					this.lblTitle.Frame = NSRect.NSMakeRect(38,565,208,25);

					this.view1.Frame = NSRect.NSMakeRect(20,435,250,130);
					this.view2.Frame = NSRect.NSMakeRect(20,50,250,380);
					mainSegment.Frame = NSRect.NSMakeRect(mainSegment.Frame.origin.x - 24, mainSegment.Frame.origin.y, mainSegment.Frame.size.width, mainSegment.Frame.size.height);
					viewSegment.Frame = NSRect.NSMakeRect(viewSegment.Frame.origin.x - 40, viewSegment.Frame.origin.y, viewSegment.Frame.size.width, viewSegment.Frame.size.height);
				}


				if(needToMoveWindow)
				{
					// The window is pushed flush to the right edge and centred vertically. On a
					// 1440x900 screen the origin becomes (1440-290, (900-620)/2) = (1150, 140).
					float moveX = (currentScreenWidth - this.window.MaxSize.width);
					float oldScreenHeight = NSScreen.MainScreen.Frame.MaxY - NSScreen.MainScreen.Frame.MinY;
					float moveY = (oldScreenHeight-this.window.MaxSize.height)/2;
					this.window.SetFrameOrigin(new NSPoint(moveX,moveY));
				}

				// When the match list is hidden, HandleViewChange is called with "0" after the
				// single-page layout is applied. The two-page branch makes no such call.
				if(!isMatchListVisible)
					HandleViewChange("0");
			}
			else
			{
				// Same sequence as the single-page branch, with the wide size and the reverse
				// offsets.
				NSSize size = NSSize.NSMakeSize(750f,650f);
				this.window.MaxSize = size;
				this.window.MinSize = size;

				windowView.BackgroundImageFileName = "bgbook1.png";
				mainSegment.SetImageForSegment(Util.GetImage("main_single.png"), 0);

				NSRect rct = NSRect.NSMakeRect(this.window.Frame.origin.x, this.window.Frame.origin.y,size.width,size.height);
				this.window.SetFrameDisplayAnimate(rct,false,animate);

				if(animate)
				{
					this.windowView.Animator.SetFrameSize(size);

					btnClose.Animator.Frame = NSRect.NSMakeRect(btnClose.Frame.origin.x+10,btnClose.Frame.origin.y,btnClose.Frame.size.width,btnClose.Frame.size.height);
					btnMinimize.Animator.Frame = NSRect.NSMakeRect(btnMinimize.Frame.origin.x+10,btnMinimize.Frame.origin.y,btnMinimize.Frame.size.width,btnMinimize.Frame.size.height);

					progressView.Frame = NSRect.NSMakeRect(btnMinimize.Frame.origin.x+btnMinimize.Frame.size.width+40,progressView.Frame.origin.y,progressView.Frame.size.width,progressView.Frame.size.height);
					imgStatus.Animator.Frame = NSRect.NSMakeRect(progressView.Frame.origin.x+progressView.Frame.size.width+20,imgStatus.Frame.origin.y,imgStatus.Frame.size.width,imgStatus.Frame.size.height);
					progressMeter.Animator.Frame = NSRect.NSMakeRect(imgStatus.Frame.origin.x+imgStatus.Frame.size.width+20,progressMeter.Frame.origin.y,progressMeter.Frame.size.width,progressMeter.Frame.size.height);

					this.imgBeta.Animator.IsHidden = true;

					this.indexTable.RowHeight = 16;
					// lblTitle is placed at y 597 in this layout.
					this.lblTitle.Animator.Frame = NSRect.NSMakeRect(49,598-1,245,25);

					// The two views sit side by side, each 306 wide: one at x 31 and the other at
					// x 414.
					this.view1.Animator.Frame = NSRect.NSMakeRect(31,53,306,543);
					this.view2.Animator.Frame = NSRect.NSMakeRect(414,53,306,543);
					mainSegment.Animator.Frame = NSRect.NSMakeRect(mainSegment.Frame.origin.x + 24, mainSegment.Frame.origin.y, mainSegment.Frame.size.width, mainSegment.Frame.size.height);
					viewSegment.Animator.Frame = NSRect.NSMakeRect(viewSegment.Frame.origin.x + 40, viewSegment.Frame.origin.y, viewSegment.Frame.size.width, viewSegment.Frame.size.height);
				}
				else
				{
					this.windowView.SetFrameSize(size);

					btnClose.Frame = NSRect.NSMakeRect(btnClose.Frame.origin.x+10,btnClose.Frame.origin.y,btnClose.Frame.size.width,btnClose.Frame.size.height);
					btnMinimize.Frame = NSRect.NSMakeRect(btnMinimize.Frame.origin.x+10,btnMinimize.Frame.origin.y,btnMinimize.Frame.size.width,btnMinimize.Frame.size.height);

					progressView.Frame = NSRect.NSMakeRect(btnMinimize.Frame.origin.x+btnMinimize.Frame.size.width+40,progressView.Frame.origin.y,progressView.Frame.size.width,progressView.Frame.size.height);
					imgStatus.Frame = NSRect.NSMakeRect(progressView.Frame.origin.x+progressView.Frame.size.width+20,imgStatus.Frame.origin.y,imgStatus.Frame.size.width,imgStatus.Frame.size.height);
					progressMeter.Frame = NSRect.NSMakeRect(imgStatus.Frame.origin.x+imgStatus.Frame.size.width+20,progressMeter.Frame.origin.y,progressMeter.Frame.size.width,progressMeter.Frame.size.height);


					this.imgBeta.IsHidden = true;

					this.indexTable.RowHeight = 16;
					this.lblTitle.Frame = NSRect.NSMakeRect(49,598-1,245,25);

					this.view1.Frame = NSRect.NSMakeRect(31,53,306,543);
					this.view2.Frame = NSRect.NSMakeRect(414,53,306,543);
					mainSegment.Frame = NSRect.NSMakeRect(mainSegment.Frame.origin.x + 24, mainSegment.Frame.origin.y, mainSegment.Frame.size.width, mainSegment.Frame.size.height);
					viewSegment.Frame = NSRect.NSMakeRect(viewSegment.Frame.origin.x + 40, viewSegment.Frame.origin.y, viewSegment.Frame.size.width, viewSegment.Frame.size.height);
				}


				// Unlike the single-page branch, this check runs after the resize, so it tests the
				// widened frame. A window that fits at 290 wide but not at 750 is moved to (screen
				// width - 750, centred).
				float currentScreenWidth = NSScreen.MainScreen.Frame.MaxX - NSScreen.MainScreen.Frame.MinX;
				if(this.window.Frame.MaxX > currentScreenWidth)
				{
					float moveX = (currentScreenWidth - this.window.MaxSize.width);
					float newScreenHeight = NSScreen.MainScreen.Frame.MaxY - NSScreen.MainScreen.Frame.MinY;
					float moveY = (newScreenHeight-this.window.MaxSize.height)/2;
					this.window.SetFrameOrigin(new NSPoint(moveX,moveY));
				}
			}

			if(isMatchListVisible)
			{
				// Runs in both modes after the layout change. The match HTML is regenerated and
				// handed to ShowMatchHtml: on the main thread, and the call blocks until that
				// selector has finished.
				NSString strHtml = CreateMatchViewHtml(true);
				this.PerformSelectorOnMainThreadWithObjectWaitUntilDone(ObjectiveCRuntime.Selector("ShowMatchHtml:"),strHtml,true);
				// Scrolling is attempted only when there is at least one match, so an empty
				// arrMatches skips ScrollVisibleMatchIntoView.
				if(0 < arrMatches.Count)
					ScrollVisibleMatchIntoView();
			}
		}
		#endregion
	}
}
