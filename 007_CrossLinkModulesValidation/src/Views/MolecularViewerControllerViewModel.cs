/*
 * Declares an empty view-model class whose only member is a parameterless constructor that does
 * nothing, so it holds no state.
 */
using System.Windows.Controls;
using System.Windows.Media.Media3D;
using CrossLink.Core.Domain;
using CrossLink.Core.Events;
using Microsoft.Practices.Prism.PubSubEvents;

namespace CrossLink.Modules.Validation.Views
{
    public class MolecularViewerControllerViewModel 
    {
        public MolecularViewerControllerViewModel()
        {
           
        }
    }
}
