/*
 * An empty view model that holds no state.
 */
namespace ObriRia.UI.Controls.UnimodSearch {
    public class UnimodSearchVM {

        public UnimodSearchVM() {

        }

    }
}
