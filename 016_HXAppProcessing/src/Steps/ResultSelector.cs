/*
 * Lets the user pick one result of the project's first experiment as a processing-step parameter
 * and saves that choice with the step. The property grid fills the SelectedResult choices from
 * ResultItemsSource, which asks the service locator for the document manager each time it is
 * called.
 */
using System.ComponentModel;
using System.Linq;
using System.Linq.Expressions;
using System.ComponentModel.Composition;
using SelvaTor.Core;
using SelvaTor.Core.Processing;
using Microsoft.Practices.ServiceLocation;
using Xceed.Wpf.Toolkit.PropertyGrid.Attributes;

using HXApp.Core.Domain;

namespace HXApp.Processing.Steps
{
    /// <summary>
    /// The processing step for selecting an result for sequential processing using
    /// the same intermediate parameters from the previous result. The list of results 
    /// are taken from the first exsiting experiment, if any. 
    /// </summary>
    [Export, PartCreationPolicy(CreationPolicy.NonShared)]
    public class ResultSelector : ProcessingStepBase
    {
        private Result _selectedResult = null;

        [ImportingConstructor]
        public ResultSelector()
        {
            Name = "Result Selector";
        }

        [DisplayName("Result"), ItemsSource(typeof(ResultItemsSource))]
        public Result SelectedResult
        {
            get
            {
                return _selectedResult;
            }
            set
            {
                // Change notification is raised on every assignment, including null, so bound
                // editors refresh.
                _selectedResult = value;
                NotifyPropertyChanged(() => SelectedResult);
            }
        }

        public override SelvaTor.Core.Processing.PersistedProcessingStep BuildSerializableParameterList()
        {
            // Base parameters come first, and the selection is stored under the key
            // SelectedResult.
            var parameters = base.BuildSerializableParameterList();
            parameters.AddParameter("SelectedResult", SelectedResult);
            return parameters;
        }
    }

    public class ResultItemsSource : IItemsSource
    {
        public ItemCollection GetValues()
        {
            ItemCollection collection = new ItemCollection();
            // A missing document manager or project gives an empty list. So does a first
            // experiment that is not an Experiment, because the as cast yields null.
            var experiment = ServiceLocator.Current.GetInstance<IDocumentManager>()?.Project?.Experiments.FirstOrDefault() as Experiment;
            if (experiment != null)
            {
                foreach (var result in experiment.Results)
                {
                    // Each result is the stored value, with its Name as display text.
                    collection.Add(result, result.Name);
                }
            }
            return collection;
        }
    }
}
