/*
 * Builds the main screen, a menu beside a navigable pg_main, and keeps the latest instance in ME.
 */
using Xamarin.Forms;

namespace WelraLin
{
    public class pg_main_masterdetail : MasterDetailPage
    {
        public static pg_main_masterdetail ME;

        public pg_main_masterdetail()
        {
            ME = this;
            Master = new pg_main_menu();
            Detail = new NavigationPage(new pg_main());
        }
    }
}
