using System.Collections.Generic;
using System.Linq;
using Z.Expressions.CodeCompiler.CSharp.OverloadResolution;

internal partial class ApplicableMemberResolver
{
        internal static ApplicableMember ChooseMostSpecific(List<ApplicableMember> applicableMembers, ApplicableMember best)
        {
            var allParameters =
                applicableMembers.SelectMany(m => m.Parameters).ToList();

            // Re-resolution runs only when a better, unambiguous best exists and at least one
            // parameter of any candidate is generic. Otherwise best is returned unchanged.
            if (best.IsTied)
                if (!best.IsAmbiguous)
                    if (allParameters.Any(i => i.Generic))
                    {
                        var candidates = new List<ApplicableMember>();

                        // find the smallest parameter count
                        var allParameterTypes =
                            applicableMembers.Select(m => new { M = m, P = m.Parameters }).ToList();
                        // The list is non-empty here because some member had a generic parameter,
                        // so Min does not throw. Only positions every member has are compared.
                        var min = allParameterTypes.Min(v => v.P.Count);
                        // Every member has at least min parameters, so each level adds each member
                        // to candidates once.
                        for (var level = 0; level < min; level++)
                        {
                            // Select the unique types at the current parameter position
                            var types =
                                allParameterTypes
                                    .Where(v => v.P.Count > level)
                                    .Select(v => DelegateCache.CachedDelegates.ResolveValueType(v.P[level]))
                                    .Distinct()
                                    .ToList();

                            // Select the methods that have that unique type
                            foreach (var type in types)
                            {
                                var methodsByType =
                                    allParameterTypes
                                        .Where(v => v.P.Count > level && DelegateCache.CachedDelegates.ResolveValueType(v.P[level]) == type)
                                        .Select(v => v.M).ToList();

                                // Add them to the list that we'll check shortly
                                candidates.AddRange(methodsByType);
                            }
                        }

                        if (candidates.Any())
                        {
                            // Keep the members that appear only once in the list
                            var uniqueMembers =
                                applicableMembers.Where(m => candidates.Count(mm => mm == m) == 1).ToList();

                            // Resolve again only if some member was dropped and some is left.
                            // Otherwise best stands.
                            if (uniqueMembers.Count > 0 && applicableMembers.Count() != uniqueMembers.Count())
                            {
                                // And try again
                                uniqueMembers.ForEach(x => x.RefreshGeneric());
                                // Generic state is refreshed before the reduced set is resolved,
                                // and that result replaces best.
                                return PickFirstCandidate(uniqueMembers, true);
                            }
                        }
                    }

            return best;
        }
}
