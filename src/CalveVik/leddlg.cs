/*
 * Draws overlays on a page whose Content is a RelativeLayout: a dimmed full-size layer and a
 * centered frame, both added on top of the existing children. WAIT_SHOW puts up a spinner with a
 * message and returns at once, and WAIT_CLOSE later hides and removes that overlay. MESSAGE shows
 * text with a close button, and its task completes only when the button is tapped. The overlay
 * views live in static fields, so each new overlay replaces the references to the previous one of
 * its kind.
 */
using System;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace CalveVik
{
    class leddlg
    {
        static StackLayout WAIT_TRANSLAYOUT;
        static Frame WAIT_FRAMELAYOUT;
        /// <summary>
        /// Hides both views, then detaches each from its parent if that parent is a RelativeLayout.
        /// It reads the static fields, so it must follow a WAIT_SHOW and it acts on the most recent
        /// one.
        /// </summary>
        public static void WAIT_CLOSE()
        {
            WAIT_TRANSLAYOUT.IsVisible = false;
            WAIT_FRAMELAYOUT.IsVisible = false;
            (WAIT_TRANSLAYOUT.Parent as RelativeLayout)?.Children.Remove(WAIT_TRANSLAYOUT);
            (WAIT_FRAMELAYOUT.Parent as RelativeLayout)?.Children.Remove(WAIT_FRAMELAYOUT);
        }
        /// <summary>
        /// Declared async void but contains no await, so it runs synchronously and callers cannot
        /// await it. OWNERPAGE.Content must be a RelativeLayout for the Children calls below.
        /// </summary>
        public static async void WAIT_SHOW(ContentPage OWNERPAGE, string MESSAGE = "Lütfen Bekleyin")
        {
            View OWNER = OWNERPAGE.Content;
            Label lb = new Label
            {
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                Text = MESSAGE,
                HorizontalTextAlignment = TextAlignment.Center,
                TextColor = Color.White
            };

            ActivityIndicator ai = new ActivityIndicator() { HorizontalOptions = LayoutOptions.Center, VerticalOptions = LayoutOptions.Center, IsRunning = true, Color = Color.White };
            StackLayout HOST = new StackLayout()
            {
                Padding = 20,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                Orientation = StackOrientation.Vertical,
                BackgroundColor = Color.Transparent,
                IsVisible = true,
                Children = { ai, lb }

            };

            WAIT_FRAMELAYOUT = new Frame()
            {
                CornerRadius = 8,
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                VerticalOptions = LayoutOptions.CenterAndExpand,
                BackgroundColor = Color.Transparent,
                Content = HOST
            };



            // Dimming layer in black at 0.8 opacity. It is added before the frame, so the frame
            // draws above it.
            WAIT_TRANSLAYOUT = new StackLayout
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Opacity = 0.8,
                BackgroundColor = Color.Black
            };


            (OWNER as RelativeLayout).Children.Add(WAIT_TRANSLAYOUT,
                                    Constraint.Constant(0), Constraint.Constant(0),
                                    Constraint.RelativeToParent((RelativeLayout parent) => {
                                        // OWNER is the layout itself, so the layer's width and
                                        // height always match it and cover the whole page.
                                        return OWNER.Width;
                                    }),
                                    Constraint.RelativeToParent((RelativeLayout parent) => {
                                        return OWNER.Height;
                                    })
                                    );


            // The frame has no fixed size, so its requested size is measured against the layout's
            // current size and used to center it. In a 400x800 layout, a frame measuring 200x100
            // lands at (100, 350).
            Func<RelativeLayout, double> getBoxWidth = p => WAIT_FRAMELAYOUT.Measure((OWNER as RelativeLayout).Width, (OWNER as RelativeLayout).Height, MeasureFlags.None).Request.Width;
            Func<RelativeLayout, double> getBoxHeight = p => WAIT_FRAMELAYOUT.Measure((OWNER as RelativeLayout).Width, (OWNER as RelativeLayout).Height, MeasureFlags.None).Request.Height;

            (OWNER as RelativeLayout).Children.Add(WAIT_FRAMELAYOUT,
                                    Constraint.RelativeToParent((RelativeLayout parent) => {
                                    return parent.Width / 2 - getBoxWidth(parent) / 2;
                                    }),
                                    Constraint.RelativeToParent((RelativeLayout parent) => {
                                        return parent.Height / 2 - getBoxHeight(parent) / 2;
                                    }),
                                   null,
                                   null
                                   );


        }


        /// <summary>
        /// Static so the Clicked handler and any later MESSAGE call see the current message
        /// overlay.
        /// </summary>
        static StackLayout MESSAGE_TRANSLAYOUT;
        static Frame MESSAGE_FRAMELAYOUT;
        /// <summary>
        /// Shows MESSAGE with a close button over a lighter, 0.3-opacity dimming layer. It returns
        /// a task that completes with true when the button is tapped and never otherwise.
        /// </summary>
        public static async Task<bool> MESSAGE(ContentPage OWNERPAGE, string MESSAGE)
        {

            var tcs = new TaskCompletionSource<bool>();


            View OWNER = OWNERPAGE.Content;
            Label lb = new Label
            {
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                Text = MESSAGE,
                HorizontalTextAlignment = TextAlignment.Center,
                Padding = new Thickness(0, 0, 0, 30),
                FontAttributes = FontAttributes.Bold,
                TextColor = Color.Black
            };

            Button btnclose = new Button
            {
                BackgroundColor = Color.Transparent,
                VerticalOptions = LayoutOptions.End,
                Text = "Tamam",
                TextColor = Color.Red
            };

            // Removes both overlay views before completing the task, so code after the await runs
            // with the page already uncovered.
            btnclose.Clicked += async (s, e) =>
            {

                MESSAGE_TRANSLAYOUT.IsVisible = false;
                MESSAGE_FRAMELAYOUT.IsVisible = false;
                (OWNER as RelativeLayout).Children.Remove(MESSAGE_TRANSLAYOUT);
                (OWNER as RelativeLayout).Children.Remove(MESSAGE_FRAMELAYOUT);

                tcs.SetResult(true);
            };

            StackLayout HOST = new StackLayout()
            {
                Padding = 10,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                Orientation = StackOrientation.Vertical,
                BackgroundColor = Color.White,
                IsVisible = true,
                Children = { lb, btnclose }

            };

            MESSAGE_FRAMELAYOUT = new Frame()
            {
                CornerRadius = 8,
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                VerticalOptions = LayoutOptions.CenterAndExpand,
                BackgroundColor = Color.White,
                Content = HOST
            };



            MESSAGE_TRANSLAYOUT = new StackLayout
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Opacity = 0.3,
                BackgroundColor = Color.Black,
            };

            (OWNER as RelativeLayout).Children.Add(MESSAGE_TRANSLAYOUT,
                                        Constraint.Constant(0), Constraint.Constant(0),
                                        Constraint.RelativeToParent(parent => OWNER.Width),
                                        Constraint.RelativeToParent(parent => OWNER.Height)
                                        );

            // Only the height is measured for placement. The frame is pinned 25 units from the
            // left and given the layout's width minus 50, leaving equal margins; in a 400-wide
            // layout it spans x 25 to 375.
            Func<RelativeLayout, double> getBoxWidth = p => MESSAGE_FRAMELAYOUT.Measure((OWNER as RelativeLayout).Width, (OWNER as RelativeLayout).Height, MeasureFlags.None).Request.Width;
            Func<RelativeLayout, double> getBoxHeight = p => MESSAGE_FRAMELAYOUT.Measure((OWNER as RelativeLayout).Width, (OWNER as RelativeLayout).Height, MeasureFlags.None).Request.Height;

            (OWNER as RelativeLayout).Children.Add(MESSAGE_FRAMELAYOUT,
                                        Constraint.Constant(25),
                                        Constraint.RelativeToParent((RelativeLayout parent) => {
                                            return parent.Height / 2 - getBoxHeight(parent) / 2;
                                        }),
                                        Constraint.RelativeToParent((RelativeLayout parent) => {
                                            return parent.Width - 50;
                                        }),
                                        null
                                       );

            // Suspends here until the close button's handler calls SetResult.
            return await tcs.Task;

        }
    }
}
