/*
 * Wraps a labeling from the HX domain for display in the results views, exposing it unchanged.
 */
using System.ComponentModel.Composition;
using System.Windows;
using Microsoft.Practices.Prism.Commands;
using Proteomics.Core.Domain;
using SelvaTor.Core;
using HXLabeling = HXApp.Core.Domain.Labeling;

namespace Proteomics.Modules.Results.Views
{
     public class 
        LabelingViewModel : ViewModelBase
    {
        public 
        LabelingViewModel(
            HXLabeling labeling)
        {
            Labeling = labeling;
        }

        public 
            HXLabeling
            Labeling { get; }

        

        public override string ToString()
        {
            if (Labeling == null) { return "<none>"; }

            return Labeling.Name;
        }
    }
}
