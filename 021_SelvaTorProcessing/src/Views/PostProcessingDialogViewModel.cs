/*
 * A variant of the processing dialog view model that carries a result of type TResult and offers
 * only the active post-processing routines for that type. Processing is allowed only when the base
 * conditions hold and the result is not null.
 */
using SelvaTor.Core;
using SelvaTor.Core.Domain;
using SelvaTor.Core.Processing;
using Microsoft.Practices.ServiceLocation;
using System.Linq;

namespace SelvaTor.Processing.Views
{
    public class PostProcessingDialogViewModel<TResult> : ProcessingDialogViewModel
    {
        public PostProcessingDialogViewModel(ProjectBase project, IServiceLocator serviceLocator, TResult result) : base(project, serviceLocator)
        {
            Result = result;
        }

        public TResult Result { get; }
        public override bool CanProcess => base.CanProcess && Result != null;

        protected override void LoadProcessingRoutines()
        {
            var routines = _serviceLocator.GetAllInstances<IPostProcessingRoutine<TResult>>()
                .Where(item => item.IsActive)
                .ToList();
            // Routines are grouped by tag, and tags are matched by name. The general tag is put
            // first whenever no routine declares it, and untagged routines join the general group.
            // A tag whose group ends up empty gets no entry, for example the added general tag
            // when every routine is tagged.
            var choices = routines.Where(item => item.Tags != null).SelectMany(item => item.Tags).Distinct().ToList();
            if (!choices.Contains(Constants.GeneralTag))
                choices.Insert(0, Constants.GeneralTag);
            _tags.Clear();
            foreach (var tag in choices)
            {
                var actualRoutines = routines.Where(item =>
                    item.Tags != null && item.Tags.Any(t => t.Name == tag.Name));
                if (tag.Equals(Constants.GeneralTag))
                {
                    actualRoutines = actualRoutines.Union(routines.Where(item => item.Tags == null || !item.Tags.Any()));
                }
                var viewmodels = actualRoutines.Select(item => new ProcessingRoutineViewModel(item)).ToList();
                if (viewmodels.Any())
                {
                    var tagVM = new TagViewModel(tag, viewmodels);
                    _tags.Add(tagVM);
                }
            }

            _recentRoutinesUsed = SavedRoutines.Read(PersistedProcessingRoutineType.RecentlyUsed);
            _savedRoutineTemplates = SavedRoutines.Read(PersistedProcessingRoutineType.SavedTemplate);

            NotifyPropertyChanged(() => SelectedProcessingRoutineViewModel);
        }
    }
}
