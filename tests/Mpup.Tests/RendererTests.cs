/*
 * Builds views the way the Forms platform does, inside the running app's MainActivity, and
 * inspects the native control each renderer produces. One test checks that the custom search bar
 * renderer clears the search plate's background. The other checks that the CustomIdEffect gives
 * the native control the id expected for each CustomIdType.
 */
using Android.Graphics.Drawables;
using MPUP2.XamarinForms.Droid;
using MPUP2.XamarinForms.Droid.CustomRenderers;
using MPUP2.XamarinForms.Model;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using Xunit;

namespace Mpup.Tests
{
    /// <summary>
    /// Renders views in the running app as the Forms platform does, with the renderer and the effect the app exports.
    /// </summary>
    [Collection("App")]
    public class RendererTests
    {
        [Fact]
        public void RenderedSearchBarHasATransparentSearchPlate()
        {
            var renderer = Assert.IsType<SearchBarCustomRenderer>(Platform.CreateRendererWithContext(new SearchBar(), MainActivity.Instance));
            // The search plate is a framework view looked up by resource name, so it is found only
            // inside the SearchView that the renderer creates.
            var searchPlate = renderer.Control.FindViewById(renderer.Resources.GetIdentifier("android:id/search_plate", null, null));

            Assert.Equal(Android.Graphics.Color.Transparent, Assert.IsType<ColorDrawable>(searchPlate.Background).Color);
        }

        /// <summary>
        /// Each expected id is compared as a plain number against the native control's Id.
        /// </summary>
        [Theory]
        [InlineData(CustomIdType.ListItemBackIcon, 2131296741)]
        [InlineData(CustomIdType.ListItemLabelText, 2131296593)]
        [InlineData(CustomIdType.ListItemImage, 2131296500)]
        public void ViewWithCustomIdEffectGetsTheControlIdOfItsType(CustomIdType type, int id)
        {
            var searchBar = new SearchBar();
            searchBar.Effects.Add(new CustomIdEffect { Type = type });

            // A plain SearchBar is used only to carry the effect, so the cast to its base renderer
            // type is enough to reach Control.
            var renderer = (SearchBarRenderer)Platform.CreateRendererWithContext(searchBar, MainActivity.Instance);

            Assert.Equal(id, renderer.Control.Id);
        }
    }
}
