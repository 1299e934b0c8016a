/*
 * Resolves local image files for every picture an overview model refers to, including the large
 * splash and ambience images. ApplyCached fills each path synchronously from what the image cache
 * already holds. FetchMissingAsync downloads, concurrently, only the images whose path is still
 * null and whose URL is set, writing each path as its download succeeds. Running ApplyCached first
 * therefore limits the fetch to images the cache lacks.
 */
using System.Linq;
using System.Threading.Tasks;

namespace GI_Subtitles.Services.Characters
{
    public static class CharacterIcons
    {
        /// <summary>
        /// Small icons and the two large backdrop images are fetched under different byte caps,
        /// both taken from the cache.
        /// </summary>
        private const int IconMaxBytes = CharacterImageCache.MaxBytes;
        private const int SplashMaxBytes = CharacterImageCache.LargeMaxBytes;

        public static void ApplyCached(CharacterOverviewModel model, CharacterImageCache cache)
        {
            if (model is null || cache is null) return;

            // Every path is overwritten with the cache's answer, so a path set earlier is replaced
            // even when the cache returns null.
            model.IconPath = cache.CachedPathOrNull(model.IconUrl);
            foreach (OverviewSet set in Sets(model))
                set.IconPath = cache.CachedPathOrNull(set.IconUrl);
            foreach (OverviewWeapon w in model.Weapons)
                w.IconPath = cache.CachedPathOrNull(w.IconUrl);
            foreach (OverviewTeammate mate in model.TeammateCards)
                mate.IconPath = cache.CachedPathOrNull(mate.IconUrl);
            foreach (OverviewHighlight h in model.Highlights)
                h.IconPath = cache.CachedPathOrNull(h.IconUrl);

            // Ascension and skill materials share one pass.
            foreach (OverviewMaterial mat in Materials(model))
                mat.IconPath = cache.CachedPathOrNull(mat.IconUrl);
            foreach (OverviewSkill skill in model.Skills)
                skill.IconPath = cache.CachedPathOrNull(skill.IconUrl);
            foreach (OverviewTeamMember member in Members(model))
                member.IconPath = cache.CachedPathOrNull(member.IconUrl);
            foreach (OverviewTeamHost host in model.TeamHosts)
                host.IconPath = cache.CachedPathOrNull(host.IconUrl);
            foreach (OverviewRotationStep step in RotationSteps(model))
                step.IconPath = cache.CachedPathOrNull(step.IconUrl);
            // A rotation action carries two images, and each is looked up separately.
            foreach (OverviewRotationAction a in RotationActions(model))
            { a.IconPath = cache.CachedPathOrNull(a.IconUrl); a.AltIconPath = cache.CachedPathOrNull(a.AltIconUrl); }

            model.SplashPath = cache.CachedPathOrNull(model.SplashUrl);
            model.AmbiencePath = cache.CachedPathOrNull(model.AmbienceUrl);
        }

        public static async Task<bool> FetchMissingAsync(CharacterOverviewModel model, CharacterImageCache cache)
        {
            if (model is null || cache is null) return false;

            // Each Fetch starts its download as soon as it is called, so the jobs added below run
            // concurrently and are only awaited together at the end.
            System.Collections.Generic.List<Task<bool>> jobs = new System.Collections.Generic.List<Task<bool>>();
            if (model.IconPath == null && model.IconUrl != null)
                jobs.Add(Fetch(cache, model.IconUrl, p => model.IconPath = p));
            foreach (OverviewSet set in Sets(model).Where(s => s.IconPath == null && s.IconUrl != null))
                jobs.Add(Fetch(cache, set.IconUrl, p => set.IconPath = p));
            foreach (OverviewWeapon w in model.Weapons.Where(w => w.IconPath == null && w.IconUrl != null))
                jobs.Add(Fetch(cache, w.IconUrl, p => w.IconPath = p));
            foreach (OverviewTeammate mate in model.TeammateCards.Where(m => m.IconPath == null && m.IconUrl != null))
                jobs.Add(Fetch(cache, mate.IconUrl, p => mate.IconPath = p));
            foreach (OverviewHighlight h in model.Highlights.Where(x => x.IconPath == null && x.IconUrl != null))
                jobs.Add(Fetch(cache, h.IconUrl, p => h.IconPath = p));

            foreach (OverviewMaterial mat in Materials(model).Where(x => x.IconPath == null && x.IconUrl != null))
                jobs.Add(Fetch(cache, mat.IconUrl, p => mat.IconPath = p));
            foreach (OverviewSkill skill in model.Skills.Where(x => x.IconPath == null && x.IconUrl != null))
                jobs.Add(Fetch(cache, skill.IconUrl, p => skill.IconPath = p));
            foreach (OverviewTeamMember member in Members(model).Where(x => x.IconPath == null && x.IconUrl != null))
                jobs.Add(Fetch(cache, member.IconUrl, p => member.IconPath = p));
            foreach (OverviewTeamHost host in model.TeamHosts.Where(x => x.IconPath == null && x.IconUrl != null))
                jobs.Add(Fetch(cache, host.IconUrl, p => host.IconPath = p));
            foreach (OverviewRotationStep step in RotationSteps(model).Where(x => x.IconPath == null && x.IconUrl != null))
                jobs.Add(Fetch(cache, step.IconUrl, p => step.IconPath = p));
            // The actions are walked twice because the main and alternate icons can be missing
            // independently.
            foreach (OverviewRotationAction a in RotationActions(model).Where(x => x.IconPath == null && x.IconUrl != null))
                jobs.Add(Fetch(cache, a.IconUrl, p => a.IconPath = p));
            foreach (OverviewRotationAction a in RotationActions(model).Where(x => x.AltIconPath == null && x.AltIconUrl != null))
                jobs.Add(Fetch(cache, a.AltIconUrl, p => a.AltIconPath = p));

            // Both backdrop images use the larger byte cap; every other image uses the icon
            // default.
            if (model.SplashPath == null && model.SplashUrl != null)
                jobs.Add(Fetch(cache, model.SplashUrl, p => model.SplashPath = p, maxBytes: SplashMaxBytes));
            if (model.AmbiencePath == null && model.AmbienceUrl != null)
                jobs.Add(Fetch(cache, model.AmbienceUrl, p => model.AmbiencePath = p, maxBytes: SplashMaxBytes));

            // When nothing is missing, no download starts and the result is false.
            if (jobs.Count == 0) return false;
            var results = await Task.WhenAll(jobs).ConfigureAwait(false);
            // The result is true when at least one download produced a path, and false when every
            // one came back null.
            return results.Any(got => got);
        }

        private static async Task<bool> Fetch(CharacterImageCache cache, string url,
            System.Action<string> assign, int maxBytes = IconMaxBytes)
        {
            // Because of ConfigureAwait(false), the assignment below may run on a thread-pool
            // thread rather than the caller's context.
            string path = await cache.GetAsync(url, maxBytes).ConfigureAwait(false);
            // A null path leaves the item's path null, so a later call tries it again.
            if (path == null) return false;
            assign(path);

            return true;
        }

        /// <summary>
        /// Flattens the options of every set group.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<OverviewSet> Sets(CharacterOverviewModel m)
            => m.SetGroups.SelectMany(g => g.Options);

        private static System.Collections.Generic.IEnumerable<OverviewMaterial> Materials(CharacterOverviewModel m)
            => m.MaterialsAscension.Concat(m.MaterialsSkills);

        private static System.Collections.Generic.IEnumerable<OverviewTeamMember> Members(CharacterOverviewModel m)
            => m.Teams.SelectMany(t => t.Members);

        /// <summary>
        /// Collects the steps of every rotation of every team. RotationActions enumerates these
        /// again each time it is used.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<OverviewRotationStep> RotationSteps(CharacterOverviewModel m)
            => m.Teams.SelectMany(t => t.Rotations).SelectMany(r => r.Steps);

        private static System.Collections.Generic.IEnumerable<OverviewRotationAction> RotationActions(CharacterOverviewModel m)
            => RotationSteps(m).SelectMany(s => s.Actions);
    }
}
