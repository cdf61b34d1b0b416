/*
 * Groups processing routine view models as children of a tag node in a tree. SetExperiment marks
 * each child compatible or not against an experiment's tags and expands the node when any child
 * matches; IsCompatible then reports whether any child fits.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using SelvaTor.Core;
using SelvaTor.Core.Domain;

namespace SelvaTor.Processing.Views
{
    public class TagViewModel : TreeViewItemBase<TagViewModel, ProcessingRoutineViewModel>
    {
        private readonly Tag _tag;

        public TagViewModel(Tag tag, IEnumerable<ProcessingRoutineViewModel> routines)
        {
            _tag = tag;

            foreach (var item in routines)
            {
                Children.Add(item);
                item.Parent = this;
            }
        }

        public bool IsCompatible => Children.Any(item => item.IsCompatible);

        public override string Name
        {
            get { return _tag.Name; }
            // The name always comes from the tag, so renaming through the tree is refused.
            set { throw new NotSupportedException(); }
        }

        public void SetExperiment(IExperimentType experimentType)
        {
            // Starts collapsed; with a null experiment the children's flags stay as they were.
            IsExpanded = false;
            if (experimentType != null)
            {
                foreach (ProcessingRoutineViewModel child in Children)
                {
                    // Untagged routines and ones carrying the general tag fit any experiment;
                    // otherwise a routine tagged only "A" fits an experiment tagged "A" but not
                    // one tagged only "B".
                    if (child.Tags == null || 
                        !child.Tags.Any() ||
                        child.Tags.Contains(Constants.GeneralTag) || 
                        child.Tags.Intersect(experimentType.Tags).Any())
                    {
                        child.IsCompatible = true;
                        IsExpanded = true;
                    }
                    else
                    {
                        child.IsCompatible = false;
                    }
                }
            }

            // IsCompatible is computed, so its change is announced explicitly.
            NotifyPropertyChanged(() => IsCompatible);
        }
    }
}
