/*
 * Shows a row of five star images in a StackLayout and tracks an integer rating. Changing
 * RatingStarSize or ReadOnly rebuilds all five stars and reapplies the current rating. Setting
 * Rating or tapping a star repaints the stars through SetRating, which also stores the value and
 * invokes OnRatingChange.
 */
using System;
using System.Linq;
using Xamarin.Forms;

namespace Dorbelia
{
    public class Ratingbar : StackLayout
    {
        public Ratingbar()
        {
            // Setting the size here first creates the five child images; SetRating indexes them
            // and needs them to exist.
            RatingStarSize = 36;
        }

        private int _ratingbarSize;
        private int _rating;
        private bool _readOnly;

        /// <summary>
        /// Invoked on every SetRating call, including those triggered by size or ReadOnly changes,
        /// not only on user taps.
        /// </summary>
        public Action<int> OnRatingChange { get; set; }

        public int Rating
        {
            get
            {
                return this._rating;
            }
            set
            {
                this._rating = value;
                this.SetRating(this._rating);
            }
        }

        public int RatingStarSize
        {
            get
            {
                return this._ratingbarSize;
            }
            set
            {
                this._ratingbarSize = value;
                this.addChildren();
                this.SetRating(this._rating);
            }
        }

        public bool ReadOnly
        {
            get
            {
                return this._readOnly;
            }
            set
            {
                this._readOnly = value;
                this.addChildren();
                this.SetRating(this._rating);
            }
        }

        private void addChildren()
        {
            // Clearing before adding keeps exactly five Image children, which SetRating casts and
            // reads by position.
            Children.Clear();

            for (var i = 1; i <= 5; i++)
            {
                Children.Add(this.GetStar(i));
            }
        }

        private Image GetStar(int index)
        {
            var img = new Image
            {
                HeightRequest = this.RatingStarSize,
                WidthRequest = this.RatingStarSize,
                VerticalOptions = LayoutOptions.CenterAndExpand,
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                Source = "rating_off.png"
            };

            // Read-only stars get no tap recognizer, so the rating can then change only through
            // the Rating property.
            if (!this.ReadOnly)
            {
                var tapRecognizer = new TapGestureRecognizer()
                {
                    NumberOfTapsRequired = 1,
                    Command = new Command(() =>
                    {
                        // index is 1-based, so tapping the third star sets the rating to 3.
                        this.SetRating(index);
                    })
                };

                img.GestureRecognizers.Add(tapRecognizer);
            }

            return img;
        }

        private void SetRating(int starRating)
        {
            for (int i = 0; i < 5; i++)
            {
                var img = Children.Cast<Image>().ElementAt(i);
                // Stars whose zero-based position is below the rating are lit. A rating of 3
                // lights positions 0 to 2 and turns off 3 and 4; zero or less lights none, and
                // more than 5 lights all.
                if (i <= starRating - 1)
                {
                    img.Source = "rating_on.png";
                }
                else
                {
                    img.Source = "rating_off.png";
                }
            }
            
            // Stored here as well because a tap calls SetRating directly and bypasses the Rating
            // setter.
            this._rating = starRating;

            this.OnRatingChange?.Invoke(starRating);
        }
    }
}
