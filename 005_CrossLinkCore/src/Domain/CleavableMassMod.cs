/*
 * Models a tree of cleavable tag modifications, where each node holds a mass modification and the
 * products that cleaving it would create. Static helpers read the cross-linker's two cleaved-mass
 * trees from a run and flatten them into mass modifications or amino-acid modification rules. The
 * roots of each tree are left out, so only product levels contribute. Rule building walks the tree
 * breadth-first with a queue of deferred actions and skips nodes whose composition or title is
 * already present.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using SelvaTor.Core.Extensions;
using ObriRia.Core.Domain;

namespace CrossLink.Core.Domain
{
    /// <summary>
    /// One level of cleavable tag modifications.
    /// </summary>
    [Obsolete]
    [DataContract(IsReference = true)]
    internal struct CleavableMassMod
    {
        [DataMember(Order = 1)]
        public MassModification Parent { get; set; }
        [DataMember(Order = 2)]
        public MassModification Mod { get; set; }
        /// <summary>
        ///   The masses that this cleavable modification would create.
        /// </summary>
        [DataMember(Order = 3)]
        public List<CleavableMassMod> Products { get; set; }

        /// <summary>
        /// A null products list is replaced with an empty list, so later code can iterate Products
        /// without a null check.
        /// </summary>
        public CleavableMassMod(MassModification parent, MassModification mod, List<CleavableMassMod> products = null)
        {
            Parent = parent;
            Mod = mod;
            Products = products ?? new List<CleavableMassMod>();
        }

        /// <summary>
        /// Copy constructor: Parent (when non-null) and Mod are replaced by their Clone() results,
        /// and each product is copied recursively through this same constructor.
        /// </summary>
        public CleavableMassMod(CleavableMassMod cm)
        {
            Parent = cm.Parent?.Clone();
            Mod = cm.Mod.Clone();
            Products = 
                cm.Products?.Select(p => new CleavableMassMod(p)).ToList() ?? 
                new List<CleavableMassMod>();
        }

        /// <summary>
        /// Get all the simple modification rules that constitute the crosslinking via tag machanism.
        /// </summary>
        /// <param name="run"></param>
        /// <returns></returns>
        public static IEnumerable<AminoAcidModificationRule> GetTagModificationRules(Run run)
        {
            // Only CleavedMasses1 is tested for null before both trees are read; when it is null
            // the result is an empty array.
            if (run.Experiment.CrossLinker.CleavedMasses1 == null) return new AminoAcidModificationRule[0];
            // Rules from both binding-site trees are joined, and DistinctBy keeps the first rule
            // for each title, so a title from tree 1 takes precedence over the same title from
            // tree 2.
            return CreateAminoAcidModificationRules(run.Experiment.CrossLinker.CleavedMasses1, run.Experiment.CrossLinker.BindingSites1, true)
                .Concat(CreateAminoAcidModificationRules(run.Experiment.CrossLinker.CleavedMasses2, run.Experiment.CrossLinker.BindingSites2, true))
                .DistinctBy(m => m.Title);
        }

        public static IEnumerable<MassModification> GetTagMassModifications(Run run)
        {
            // This method is gated on IsCleavable rather than on a null check. It flattens every
            // root's descendants, excluding the roots themselves, and keeps the first modification
            // for each Name.
            if (!run.Experiment.CrossLinker.IsCleavable) return new MassModification[0];
            return run.Experiment.CrossLinker.CleavedMasses1.SelectMany(FlattenDescendantsToMassMod)
                .Concat(run.Experiment.CrossLinker.CleavedMasses2.SelectMany(FlattenDescendantsToMassMod))
                .DistinctBy(m => m.Name);
        }

        /// <summary>
        /// Breadth-first listing of all descendants of cm, excluding cm: for a node with products A
        /// and B, where A has product C, the result is A, B, C.
        /// </summary>
        public static List<CleavableMassMod> FlattenDescendants(CleavableMassMod cm)
        {
            var result = new List<CleavableMassMod>();
            var queue = cm.Products.ToList();
            if(queue.Count==0) return result;
            do 
            {
                result.Add(queue[0]);
                queue.AddRange(queue[0].Products);
                queue.RemoveAt(0);
            } while (queue.Count>0);
            return result;
        }

        /// <summary>
        /// Same breadth-first walk as FlattenDescendants, but it collects each node's Mod instead
        /// of the node.
        /// </summary>
        public static List<MassModification> FlattenDescendantsToMassMod(CleavableMassMod cm)
        {
            var result = new List<MassModification>();
            var queue = cm.Products.ToList();
            if(queue.Count==0) return result;
            do 
            {
                result.Add(queue[0].Mod);
                queue.AddRange(queue[0].Products);
                queue.RemoveAt(0);
            } while (queue.Count>0);
            return result;
        }


        public static List<AminoAcidModificationRule> CreateAminoAcidModificationRules(List<CleavableMassMod> tree, string sites, bool ignoreRoot = true)
        {
            //Does not work properly when dealing with duplicate masses in the tree! (is it ever a problem? I think duplicate masses in a tree is a symptom of some silly config)
            var accumulatorList = new List<AminoAcidModificationRule>();
            // Deferred actions, one per child still to be visited; draining them in order gives a
            // breadth-first walk without recursion.
            var bouncesList = new List<Action>();
            // Level-one roots become rules only when ignoreRoot is false; every caller in this
            // class passes true.
            if(!ignoreRoot) accumulatorList.AddRange(tree.Select(r => r.AsAminoAcidModificationRule(sites)));
            foreach (var tagMod in tree)
            {
                if (tagMod.Products == null || tagMod.Products.Count <= 0) continue;
                foreach (var l2TagMod in tagMod.Products)
                {
                    bouncesList.AddRange(Step(l2TagMod, sites, accumulatorList, bouncesList));
                }
                
            }
            // Each action runs Step for one node, which adds the rules for that node and appends
            // actions for its children to the end of this list. The loop therefore ends once every
            // descendant has been processed.
            while (bouncesList.Count > 0)
            {
                bouncesList[0]();
                bouncesList.RemoveAt(0);
            }

            return accumulatorList;
        }
        

        public AminoAcidModificationRule AsAminoAcidModificationRule(string sites)
        {
            return new AminoAcidModificationRule(Mod.Name, sites, Mod.ElementalComposition, AminoAcidModificationRuleType.NonCrossLinking);
        }

        private static IEnumerable<Action> Step(CleavableMassMod cm, string sites, List<AminoAcidModificationRule> modsAccumulator, List<Action> bouncesAccumulator)
        {
            // A node is added only when no existing rule shares its elemental composition or its
            // title, so the first node seen with either value wins.
            if (modsAccumulator.All(m => m.Composition != cm.Mod.ElementalComposition && m.Title != cm.Mod.Name))
            {
                modsAccumulator.Add(cm.AsAminoAcidModificationRule(sites));
            }
            // The child actions are returned unexecuted; the caller queues them and later runs
            // them from the drain loop.
            return cm.Products?.Count > 0 ? cm.Products.Select(p => (Action) (() =>
            {
                bouncesAccumulator.AddRange(Step(p, sites, modsAccumulator, bouncesAccumulator));
            })) : new List<Action>();
        }
    }
}
