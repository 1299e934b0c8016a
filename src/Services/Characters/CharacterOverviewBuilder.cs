/*
 * Builds a CharacterOverviewModel from a character record, a catalog and an optional translation
 * lookup. English data names become translated display text through local helpers that share the
 * lookup. Build picks a variant and assigns skill markers, and it records each marked skill's
 * names so that later text can be annotated with those markers. It then fills skills, playstyle,
 * teams, stat goals and ambience, and prefers the record's own build over the AI one. FillTips
 * finishes the model with highlights, leveling order, materials, links, guide and page links. Ids
 * the catalog doesn't know are dropped from the lists.
 */
using System.Text.RegularExpressions;
using GI_Subtitles.Services.Text;

namespace GI_Subtitles.Services.Characters;

public static class CharacterOverviewBuilder
{
    // Genshin uses stars; ZZZ agent/W-Engine grade is a letter (S beats A beats B).
    public static string RarityText(string game, int rarity)
    {
        // Zero or a negative rarity yields an empty string in both games, so neither stars nor a
        // grade letter appear.
        if (rarity <= 0) return "";
        // ZZZ grades: 4 or more gives "S", exactly 3 gives "A", 1 or 2 gives "B"; e.g. rarity 5
        // gives "S".
        if (string.Equals(game, "zzz", System.StringComparison.OrdinalIgnoreCase))
            return rarity >= 4 ? "S" : rarity == 3 ? "A" : "B";
        // Any game other than "zzz", including null, gets stars capped at six: rarity 9 gives six
        // stars.
        return new string('★', System.Math.Min(rarity, 6));
    }
    // A name with a parenthesised part, e.g. "Name (Form)".
    private static readonly Regex CompositeName =
        new(@"^(.+?) \(([^()]+)\)$", RegexOptions.CultureInvariant);

    /// <summary>
    /// Matches a name that starts with the word "Ultimate"; RotationSkill uses it to prefer that
    /// skill among a ZZZ character's chain-kind skills for a "Q" press.
    /// </summary>
    private static readonly Regex UltimateName =
        new(@"^Ultimate\b", RegexOptions.CultureInvariant);

    /// <summary>
    /// Returns null only for a null record; a null catalog becomes CharacterCatalog.Empty. The
    /// local functions at the end capture lookup, catalog and references, so every section below
    /// translates and annotates the same way.
    /// </summary>
    public static CharacterOverviewModel? Build(CharacterRecord? record, CharacterCatalog? catalog,
        ITranslationLookup? lookup, string? variant = null)
    {
        if (record is null) return null;
        catalog ??= CharacterCatalog.Empty;

        var variants = record.Variants;
        // Order of preference: the requested variant if listed, then the record's default, then
        // the first listed; no variants gives "". E.g. variants ["a","b"], requested "c", default
        // "b" gives "b".
        var chosen = variants.Count == 0 ? "" :
            variants.Contains(variant ?? "") ? variant! :
            variants.Contains(record.DefaultVariant) ? record.DefaultVariant :
            variants[0];
        // Markers are read in step with record.Skills by index, so marker i belongs to skill i.
        var markers = SkillMarkers.ForRecord(catalog.Game, record.Skills, chosen);

        var references = new List<SkillReference>();
        for (var i = 0; i < markers.Length; i++)
        {
            // An empty marker means the skill registers no reference and is never marked in other
            // text.
            if (markers[i].Length == 0) continue;
            // Both the English name and, when it differs, the translated name are registered with
            // the same marker and index, so Annotate can mark a mention in either language.
            references.Add(new SkillReference(record.Skills[i].Name, markers[i], i));
            var translated = Display(record.Skills[i].Name);
            if (translated != record.Skills[i].Name)
                references.Add(new SkillReference(translated, markers[i], i));
        }
        // Skills keep their original index through the filter, so markers and AI lines still line
        // up when a variant hides some skills; only shared skills (empty Variant) and those of the
        // chosen variant are shown. Role falls back to TeamRole when the record's own role text is
        // empty. DescriptionInEnglish is true only with a lookup present and no exact translation
        // of the template. Playstyle takes the Polish AI text when it has lines, else the English.
        var model = new CharacterOverviewModel
        {
            CharacterId = record.Id,
            Game = catalog.Game ?? "",
            Name = record.Name ?? "",
            EnglishName = record.Name ?? "",
            NameGloss = CharacterNames.Gloss(record.Name, Native),
            ElementKey = record.Element,
            IconUrl = catalog.IconUrl(IconKind.Character, record.Icon),
            SplashUrl = catalog.IconUrl(IconKind.Splash, record.Splash),
            Rarity = record.Rarity,
            RarityText = RarityText(catalog.Game, record.Rarity),
            Element = Display(record.Element),
            WeaponType = Display(record.WeaponType),
            Role = Text(record.Role) is { Length: > 0 } role ? role : TeamRole(record, catalog),
            GameVersion = catalog.GameVersion,
            Variant = chosen,
            Variants = variants,
            Skills = record.Skills
                .Select((s, i) => (Skill: s, Index: i))
                .Where(x => x.Skill.Variant.Length == 0 || x.Skill.Variant == chosen)
                .Select(x => new OverviewSkill
                {
                    Kind = x.Skill.Kind,
                    KindKey = "Char_Kind_" + x.Skill.Kind,
                    Name = Display(x.Skill.Name),
                    EnglishName = x.Skill.Name,
                    Marker = markers[x.Index],
                    IconUrl = catalog.IconUrl(IconKind.Skill, x.Skill.Icon),
                    Short = Annotate(Text(x.Skill.Short), x.Index),
                    Description = Annotate(Text(x.Skill.Description), x.Index),
                    DescriptionInEnglish = lookup is not null && TemplateIsUntranslated(x.Skill.Description),
                    AiSummary = Annotate(AiLine(record.Ai, x.Index), x.Index),
                }).ToList(),
            Playstyle = (PickAiText(record.Ai, t => t.Playstyle.Count > 0)?.Playstyle
                .Select(p => Annotate(GameTextFormatter.StripMarkup(p)))
                .ToList() as IReadOnlyList<string>) ?? System.Array.Empty<string>(),
            Teams = Teams(record.Ai, catalog, Annotate, record.Id),
            TeamHosts = TeamHosts(record, catalog, Annotate),
            StatGoals = StatGoals(record.Ai, catalog, Annotate),
        };

        // The ambience image comes only from the AI data; without it the ambience fields keep
        // their model defaults.
        var image = record.Ai?.Image;
        if (image is not null)
        {
            model.AmbienceUrl = image.Url;
            model.AmbienceAlt = GameTextFormatter.StripMarkup(image.Alt.Pick());
            // Aspect is width over height, e.g. 1920 by 1080 gives about 1.78; a zero or negative
            // side gives 0.
            model.AmbienceAspect = image.Width > 0 && image.Height > 0
                ? image.Width / (double)image.Height : 0;
            // The focal point is copied only when both coordinates are present, never one alone.
            if (image.FocalX is { } fx && image.FocalY is { } fy)
            {
                model.AmbienceFocalX = fx;
                model.AmbienceFocalY = fy;
            }
        }

        // An official build wins; the AI build stands in only when there is none.
        var build = record.Build;
        if (build is null && record.Ai?.Build is { } aiBuild)
        {
            build = aiBuild;
            model.BuildIsAi = true;
            // The note comes from the Polish AI text when it has one, otherwise the English;
            // neither gives "".
            model.BuildNote = Annotate(GameTextFormatter.StripMarkup(
                PickAiText(record.Ai, t => t.BuildNote.Length > 0)?.BuildNote ?? ""));
        }

        // With no build of either kind the set, stat, weapon and teammate lists are left as the
        // model has them.
        if (build is null)
        {
            // FillTips still runs here, so leveling, materials, links and guide are filled even
            // without a build.
            FillTips(model, record, catalog, Display, i => SkillRef(record, markers, i), Annotate);
            return model;
        }

        // Set ids unknown to the catalog are dropped, and a group left with no options is removed
        // entirely. Bonuses appear twice: as "pieces: text" strings and as structured items.
        model.SetGroups = build.Sets
            .Select(choice => new OverviewSetGroup
            {
                Pieces = choice.Pieces,
                Combine = choice.Combine,
                Options = choice.Ids.Where(catalog.Sets.ContainsKey)
                    .Select(id => catalog.Sets[id])
                    .Select(set => new OverviewSet
                    {
                        Name = Display(set.Name),
                        EnglishName = set.Name,
                        IconUrl = catalog.IconUrl(IconKind.Set, set.Icon),
                        Bonuses = set.Bonuses.Select(b => $"{b.Pieces}: {Text(b.Text)}").ToList(),
                        BonusItems = set.Bonuses.Select(b => new OverviewSetBonus
                        {
                            Pieces = b.Pieces,
                            Text = Text(b.Text),
                        }).ToList(),
                    }).ToList(),
            })
            .Where(g => g.Options.Count > 0).ToList();


        // Stats hold translated display names and EnglishStats the catalog's English names, in the
        // same order; an unknown key falls back to the key itself in both.
        model.MainStats = build.MainStats.Select(m => new OverviewMainStat
        {
            Slot = m.Slot,
            SlotKey = "Char_Slot_" + m.Slot,
            Stats = m.Stats.Select(StatName).ToList(),
            EnglishStats = m.Stats.Select(StatKey).ToList(),
        }).ToList();

        // SubStats and SubStatsEnglish are parallel lists of equal length and order.
        model.SubStats = build.SubStats.Select(StatName).ToList();
        model.SubStatsEnglish = build.SubStats.Select(StatKey).ToList();

        // Only the weapon ids the catalog knows survive, in the build's order.
        model.Weapons = build.Weapons.Where(catalog.Weapons.ContainsKey)
            .Select(id => catalog.Weapons[id])
            .Select(weapon => new OverviewWeapon
            {
                Name = Display(weapon.Name),
                EnglishName = weapon.Name,
                EnglishPassiveName = weapon.PassiveName,
                IconUrl = catalog.IconUrl(IconKind.Weapon, weapon.Icon),
                Rarity = weapon.Rarity,
                    RarityText = RarityText(catalog.Game, weapon.Rarity),
                PassiveName = Display(weapon.PassiveName),
                Passive = Text(weapon.Passive),
            }).ToList();

        // Teammate ids that catalog.Find can't resolve are dropped; names are kept untranslated.
        var teammates = build.Teammates
            .Select(catalog.Find).Where(c => c is not null).Cast<CharacterRecord>().ToList();
        model.Teammates = teammates.Select(c => c.Name).ToList();
        model.TeammateCards = teammates.Select(c => new OverviewTeammate
        {
            Id = c.Id,
            Name = c.Name,
            IconUrl = catalog.IconUrl(IconKind.Character, c.Icon),
        }).ToList();

        // Teammates don't count: a build with only teammates has HasBuild false.
        model.HasBuild = model.SetGroups.Count > 0 || model.MainStats.Count > 0
                         || model.SubStats.Count > 0 || model.Weapons.Count > 0;
        model.HasOfficialBuild = model.HasBuild && !model.BuildIsAi;
        // An AI build that yields nothing usable is not labelled as AI.
        if (!model.HasBuild) model.BuildIsAi = false;

        // FillTips runs last because it reads HasBuild, BuildIsAi, SetGroups, MainStats and
        // Weapons set above.
        FillTips(model, record, catalog, Display, i => SkillRef(record, markers, i), Annotate);
        return model;

        // Exact match only; no lookup, no match or an empty translation gives null.
        string? Native(string english) =>
            lookup is not null && lookup.TryTranslateExact(english, out var translated) && !string.IsNullOrEmpty(translated)
                ? translated
                : null;

        // Tries the whole string first, then for a "Name (Form)" string translates each part on
        // its own. E.g. "X (Y)" with only "X" known gives the translation of X followed by " (Y)".
        // Anything else stays English.
        string Display(string english)
        {
            if (string.IsNullOrEmpty(english)) return "";
            if (Native(english) is { } exact) return exact;
            var match = CompositeName.Match(english);
            if (!match.Success) return english;
            return (Native(match.Groups[1].Value) ?? match.Groups[1].Value) + " ("
                   + (Native(match.Groups[2].Value) ?? match.Groups[2].Value) + ")";
        }

        // Passes both the English template and its translation, with the params, to
        // FillFromParams; literal "\n" sequences in the translation become real newlines first,
        // and markup is stripped last.
        string Text(GameText? text)
        {
            if (text is null || string.IsNullOrEmpty(text.Template)) return "";
            var template = Display(text.Template).Replace("\\n", "\n");
            return GameTextFormatter.StripMarkup(GameTextFormatter.FillFromParams(text.Template, template, text.Params));
        }

        // A blank template never counts as untranslated.
        bool TemplateIsUntranslated(GameText? text) =>
            text is not null && !string.IsNullOrWhiteSpace(text.Template) && Native(text.Template) is null;

        // The catalog maps a stat key to an English name that is then translated; an unknown key
        // or an empty name falls back to the key, and a null key to "".
        string StatName(string key) =>
            catalog.Stats.TryGetValue(key ?? "", out var name) && !string.IsNullOrEmpty(name)
                ? Display(name)
                : key ?? "";

        // Same lookup as StatName but keeps the catalog's English name untranslated.
        string StatKey(string key) =>
            catalog.Stats.TryGetValue(key ?? "", out var name) && !string.IsNullOrEmpty(name)
                ? name
                : key ?? "";

        // Uses the references gathered at the start; the default self of -1 is for text that
        // belongs to no single skill.
        string Annotate(string text, int self = -1) => SkillMarkers.Annotate(text, references, self);
    }

    /// <summary>
    /// An index outside the skill list gives ""; otherwise the skill's English name with its
    /// marker, used for the leveling and worth-it highlights.
    /// </summary>
    private static string SkillRef(CharacterRecord record, string[] markers, int i) =>
        i < 0 || i >= record.Skills.Count ? "" : SkillMarkers.WithMarker(record.Skills[i].Name, markers[i]);

    /// <summary>
    /// T is Build's Display translator and skillRef and annotate come from Build too. Highlights
    /// are added in this order: set, main stats and weapon from the build, or AI set and weapon
    /// when there is no build; then leveling, then worth-it.
    /// </summary>
    private static void FillTips(CharacterOverviewModel model, CharacterRecord record,
        CharacterCatalog catalog, System.Func<string, string> T, System.Func<int, string> skillRef, System.Func<string, int, string> annotate)
    {
        var highlights = new List<OverviewHighlight>();
        var ai = record.Ai?.Priority;

        if (model.HasBuild)
        {
            // Only the first set group is highlighted; Combine joins all its options with " + ",
            // otherwise only the first is named, and the icon is always the first option's.
            var spotlight = model.SetGroups.FirstOrDefault();
            if (spotlight is { Options.Count: > 0 })
            {
                IReadOnlyList<OverviewSet> sets = spotlight.Combine
                    ? spotlight.Options
                    : spotlight.Options.Take(1).ToList();

                highlights.Add(new OverviewHighlight
                {
                    LabelKey = "Char_Tip_Set",
                    Text = string.Join(" + ", sets.Select(o => EnglishOr(o.EnglishName, o.Name))),
                    Gloss = Gloss(sets.Select(o => (EnglishOr(o.EnglishName, o.Name), o.Name)), " + "),
                    IconUrl = spotlight.Options[0].IconUrl,
                    IsAi = model.BuildIsAi,
                });
            }

            var main = new List<(string Shown, string Native)>();
            foreach (var stat in model.MainStats.Where(m => m.Stats.Count > 0))
            {
                // The shown name is the first English stat, or the first translated one when no
                // English list exists, shortened by ShortStatName.
                var pair = (Shown: ShortStatName(
                        stat.EnglishStats.Count > 0 ? stat.EnglishStats[0] : stat.Stats[0]),
                    Native: stat.Stats[0]);
                // For the percentage stats the native side is replaced by the short label, so
                // Gloss sees no difference and shows no translation for ATK%, DEF% or HP%.
                pair = pair.Shown switch
                {
                    "ATK%" => (pair.Shown, pair.Shown),
                    "DEF%" => (pair.Shown, pair.Shown),
                    "HP%" => (pair.Shown, pair.Shown),
                    _ => pair,
                };
                // Stats whose shown name is empty are left out of the highlight.
                if (!string.IsNullOrEmpty(pair.Shown)) main.Add(pair);
            }

            if (main.Count > 0)
            {
                highlights.Add(new OverviewHighlight
                {
                    LabelKey = "Char_Tip_MainStats",
                    Text = string.Join(" · ", main.Select(s => s.Item1)),
                    Gloss = Gloss(main, " · "),
                    IsAi = model.BuildIsAi,
                });
            }

            if (model.Weapons.Count > 0)
            {
                // Only the first weapon of the build is highlighted.
                var p = model.Weapons[0];
                highlights.Add(new OverviewHighlight
                {
                    LabelKey = "Char_Tip_Weapon",
                    Text = EnglishOr(p.EnglishName, p.Name),
                    Gloss = Gloss(new[] { (EnglishOr(p.EnglishName, p.Name), p.Name) }, ""),
                    IconUrl = p.IconUrl,
                    IsAi = model.BuildIsAi,
                });
            }
        }
        else if (ai is not null)
        {
            // Without a usable build the AI priority supplies the first set and weapon the catalog
            // knows; Text stays English and the translation goes to Gloss.
            var set = ai.Sets.Where(catalog.Sets.ContainsKey).Select(id => catalog.Sets[id]).FirstOrDefault();
            if (set is not null)
            {
                highlights.Add(new OverviewHighlight
                {
                    LabelKey = "Char_Tip_Set",
                    Text = set.Name,
                    Gloss = Gloss(new[] { (set.Name, T(set.Name)) }, ""),
                    IconUrl = catalog.IconUrl(IconKind.Set, set.Icon),
                    IsAi = true,
                });
            }

            var weapon = ai.Weapons.Where(catalog.Weapons.ContainsKey).Select(id => catalog.Weapons[id]).FirstOrDefault();
            if (weapon is not null)
            {
                highlights.Add(new OverviewHighlight
                {
                    LabelKey = "Char_Tip_Weapon",
                    Text = weapon.Name,
                    Gloss = Gloss(new[] { (weapon.Name, T(weapon.Name)) }, ""),
                    IconUrl = catalog.IconUrl(IconKind.Weapon, weapon.Icon),
                    IsAi = true,
                });
            }
        }

        // Leveling uses record.Leveling indices that name a skill; indices outside the skill list
        // are dropped. AI priority skills are used only when the record gives none.
        var levelingNames = record.Leveling.Where(i => SkillName(i).Length > 0).ToList();
        var levelingFromAi = false;
        if (levelingNames.Count == 0 && ai is not null)
        {
            levelingNames = ai.Skills.Where(i => SkillName(i).Length > 0).ToList();
            levelingFromAi = true;
        }

        if (levelingNames.Count > 0)
        {
            highlights.Add(new OverviewHighlight
            {
                LabelKey = "Char_Tip_Leveling",
                Text = string.Join(" → ", levelingNames.Select(skillRef)),
                IsAi = levelingFromAi,
            });
        }

        // The plain skill names, without markers.
        model.Leveling = levelingNames.Select(SkillName).ToList();
        // True only when there is at least one entry and it came from the AI.
        model.LevelingIsAi = levelingNames.Count > 0 && levelingFromAi;

        // Worth-it entries come only from the AI progression, and only those naming a skill.
        var worthIt = ai?.Progression.Where(i => SkillName(i).Length > 0).ToList();
        if (worthIt is { Count: > 0 })
        {
            highlights.Add(new OverviewHighlight
            {
                LabelKey = "Char_Tip_WorthIt",
                Text = string.Join(", ", worthIt.Select(skillRef)),
                IsAi = true,
            });
        }

        model.Highlights = highlights;
        model.MaterialsAscension = Materials(record.Materials?.Ascension);
        model.MaterialsSkills = Materials(record.Materials?.Skills);
        // The icon key and monogram are both derived from the link's URL.
        model.Links = record.Links.Select(l => new OverviewLink
        {
            Site = l.Site,
            Label = l.Label,
            Url = l.Url,
            IconKey = LinkHosts.KeyFor(l.Url),
            Monogram = LinkHosts.MonogramFor(l.Url),
        }).ToList();

        // The guide comes from the Polish AI text when it has sections, otherwise the English;
        // neither gives an empty list.
        var guide = (PickAiText(record.Ai, t => t.Guide.Count > 0)?.Guide)
                    ?? (IReadOnlyList<GuideSection>)System.Array.Empty<GuideSection>();
        model.Guide = guide.Select(s => new OverviewGuideSection
        {
            Heading = GameTextFormatter.StripMarkup(s.Heading),
            Body = annotate(GameTextFormatter.StripMarkup(s.Body), -1),
        }).ToList();

        // Page links are built for two fixed locales, Polish and US English.
        model.PageUrlPl = CharacterPageLink.For(record, catalog, "pl-PL");
        model.PageUrlEn = CharacterPageLink.For(record, catalog, "en-US");

        string SkillName(int i) =>
            i < 0 || i >= record.Skills.Count ? "" : record.Skills[i].Name;

        // A null list gives an empty result; names are translated with T and the English name kept
        // alongside.
        IReadOnlyList<OverviewMaterial> Materials(IReadOnlyList<MaterialCost>? list) =>
            (list ?? System.Array.Empty<MaterialCost>()).Select(mc => new OverviewMaterial
            {
                Name = T(mc.Name),
                EnglishName = mc.Name,
                Count = mc.Count,
                IconUrl = catalog.IconUrl(IconKind.Material, mc.Icon),
            }).ToList();
    }

    /// Shortens the percentage stat names to ATK%, DEF% and HP%. Here rather than in the view
    /// model, so building an overview needs no WPF type.
    internal static string ShortStatName(string? english)
    {
        // Trims and compares ignoring case, e.g. " atk percentage " gives "ATK%"; any other value
        // is returned as passed, untrimmed.
        var s = english?.Trim() ?? "";
        return string.Equals(s, "ATK Percentage", System.StringComparison.OrdinalIgnoreCase) ? "ATK%"
            : string.Equals(s, "DEF Percentage", System.StringComparison.OrdinalIgnoreCase) ? "DEF%"
            : string.Equals(s, "HP Percentage", System.StringComparison.OrdinalIgnoreCase) ? "HP%"
            : english!;
    }

    /// <summary>
    /// A blank English name falls back to the translation, and a null translation to "".
    /// </summary>
    private static string EnglishOr(string english, string translated) =>
        string.IsNullOrWhiteSpace(english) ? translated ?? "" : english;

    /// <summary>
    /// Returns the joined translations only when at least one is non-blank and differs from its
    /// English name ignoring case; blank translations are replaced by English in the result. E.g.
    /// [("A","a"),("B","Bx")] with " + " gives "a + Bx", while [("A","a")] gives "".
    /// </summary>
    private static string Gloss(IEnumerable<(string English, string Translated)> names, string separator)
    {
        var list = names.ToList();
        return list.Any(n => !string.IsNullOrWhiteSpace(n.Translated) && !string.Equals(n.English, n.Translated, System.StringComparison.OrdinalIgnoreCase))
            ? string.Join(separator, list.Select(n => string.IsNullOrWhiteSpace(n.Translated) ? n.English : n.Translated))
            : "";
    }

    /// <summary>
    /// Team members unknown to the catalog are dropped. Each role is annotated, and rank and rank
    /// label are looked up by member id.
    /// </summary>
    private static IReadOnlyList<OverviewTeam> Teams(CharacterAi? ai, CharacterCatalog catalog,
        System.Func<string, int, string> annotate, string? selfId = null)
        => CharacterTeamIndex.ShownTeams(ai, catalog)
            .Select(t => new OverviewTeam
            {
                Name = GameTextFormatter.StripMarkup(t.Name.Pick()),
                Source = t.Source,
                Why = annotate(GameTextFormatter.StripMarkup(t.Why.Pick()), -1),
                Members = t.Members.Select(catalog.Find).Where(c => c is not null).Select(c => c!)
                    .Select(c => new OverviewTeamMember
                    {
                        Id = c.Id,
                        Name = c.Name,
                        Role = t.Roles.TryGetValue(c.Id, out var r) ? annotate(GameTextFormatter.StripMarkup(r.Pick()), -1) : "",
                        IconUrl = catalog.IconUrl(IconKind.Character, c.Icon),
                        Rank = RankOf(t, c.Id),
                        RankLabel = RankLabelOf(t, c.Id, catalog.Game),
                    }).ToList(),
                Rotations = Rotations(t, catalog, selfId),
            }).ToList();

    private static IReadOnlyList<OverviewRotation> Rotations(AiTeam team, CharacterCatalog catalog,
        string? selfId)
    {
        // Unlike the id filters above, a rotation is kept or dropped whole.
        if (team.Rotations.Count == 0) return System.Array.Empty<OverviewRotation>();
        var lines = new List<OverviewRotation>();
        foreach (var rotation in team.Rotations)
        {
            var steps = rotation.Steps.Select(s => catalog.Find(s.Member)).ToList();
            // An id the catalog doesn't know leaves a step nobody can say, so the whole line is
            // dropped: half a rotation played as if it were all of it is the wrong order.
            if (steps.Any(m => m is null)) continue;
            var combos = new List<OverviewRotationCombo>();
            // Maps a member id to its combo marker within this rotation, so each member's combo
            // recipe is listed once and its marker reused on later combo actions.
            var markers = new Dictionary<string, string>(System.StringComparer.Ordinal);
            var built = new List<OverviewRotationStep>();
            for (var i = 0; i < rotation.Steps.Count; i++)
            {
                // Not null here: the check above dropped every rotation with an unresolved member.
                var member = steps[i]!;
                var actions = new List<OverviewRotationAction>();
                foreach (var action in rotation.Steps[i].Actions)
                {
                    // A combo's recipe belongs to a member: count the ones with one, only.
                    var marker = "";
                    // A new marker is made only when the action or its alternative is "combo", the
                    // member has non-blank combo text and no marker yet. An existing marker is
                    // read back through TryGetValue and the block is skipped.
                    if (action.Action == "combo" || action.Alt == "combo")
                        if (rotation.Combo.TryGetValue(member.Id, out var choreography)
                            && GameTextFormatter.StripMarkup(choreography).Trim() is { Length: > 0 } cleaned
                            && !markers.TryGetValue(member.Id, out marker))
                        {
                            // markers.Count is read before the new entry is stored, so the first
                            // combo gets Marker(0) and the second Marker(1).
                            marker = markers[member.Id] = RotationNotation.Marker(markers.Count);
                            combos.Add(new OverviewRotationCombo
                            {
                                Marker = marker,
                                MemberName = member.Name,
                                Text = cleaned,
                            });
                        }

                    // Actions without a combo recipe carry an empty marker.
                    actions.Add(ActionOf(action, member, catalog, marker ?? ""));
                }

                built.Add(new OverviewRotationStep
                {
                    MemberId = member.Id,
                    MemberName = member.Name,
                    IsSelf = member.Id == selfId,
                    IconUrl = catalog.IconUrl(IconKind.Character, member.Icon),
                    Actions = actions,
                    Note = GameTextFormatter.StripMarkup(rotation.Steps[i].Note ?? "").Trim(),
                });
            }

            // Only an Origin of exactly "model" marks the rotation as suggested.
            var suggested = rotation.Origin == "model";
            lines.Add(new OverviewRotation
            {
                IsSuggested = suggested,
                SourceUrl = RotationSource.Normalize(rotation.Source),
                Variant = GameTextFormatter.StripMarkup(rotation.Variant ?? "").Trim(),
                Steps = built,
                Combos = combos,
            });
        }

        return lines;
    }

    // A character's action button -> which of their skills answers to it and what it's called.
    // "Q" is a Genshin ultimate and a ZZZ chain attack; "E" is a skill or a special attack.
    private static OverviewRotationAction ActionOf(RotationAction action, CharacterRecord member,
        CharacterCatalog catalog, string marker)
    {
        // The row copies the action's flags; skill name and icon stay unset when no skill answers
        // to the button.
        var row = new OverviewRotationAction
        {
            Action = action.Action,
            Count = action.Count,
            Marker = marker,
            Hold = action.Hold,
            Optional = action.Optional,
            Alt = action.Alt ?? "",
        };
        if (RotationSkill(catalog.Game, member, action.Action) is { } skill)
        {
            row.SkillName = skill.Name;
            row.IconUrl = catalog.IconUrl(IconKind.Skill, skill.Icon);
        }
        // The display name is built from the button, the game and the matched skill name, if any.
        row.Name = RotationNotation.Name(action.Action, catalog.Game, row.SkillName);
        // An alternative button is resolved the same way as the main one.
        if (row.Alt.Length > 0)
        {
            if (RotationSkill(catalog.Game, member, row.Alt) is { } altSkill)
            {
                row.AltSkillName = altSkill.Name;
                row.AltIconUrl = catalog.IconUrl(IconKind.Skill, altSkill.Icon);
            }
            row.AltName = RotationNotation.Name(row.Alt, catalog.Game, row.AltSkillName);
        }

        // Description flags are always worded in English.
        row.Description = RotationNotation.Describe(
            row.Name,
            row.AltName,
            action.Count,
            marker,
            RotationNotation.Flags(row.Alt.Length > 0, action.Hold, action.Optional, RotationWords.English));
        return row;
    }

    /// <summary>
    /// "E", "Q" and "N" are the only buttons mapped to a skill kind; anything else, or a null
    /// member, gives null.
    /// </summary>
    internal static CharacterSkill? RotationSkill(string? game, CharacterRecord? member, string action)
    {
        if (member is null) return null;
        var zzz = string.Equals(game, "zzz", System.StringComparison.OrdinalIgnoreCase);
        var kind = action switch
        {
            "E" => zzz ? "special" : "skill",
            "Q" => zzz ? "chain" : "ultimate",
            "N" => "basic",
            _ => null,
        };
        if (kind is null) return null;
        var kit = RotationKit(member);
        // When the member has more than one kit, only shared skills and those of the primary kit
        // are considered.
        var ofKind = member.Skills
            .Where(s => s.Kind == kind && (kit is null || s.Variant.Length == 0 || s.Variant == kit))
            .ToList();
        // For ZZZ "Q" a chain skill named "Ultimate…" wins; otherwise the first chain skill in
        // list order.
        if (zzz && action == "Q")
            return ofKind.FirstOrDefault(s => UltimateName.IsMatch(s.Name)) ?? ofKind.FirstOrDefault();
        return ofKind.FirstOrDefault();
    }

    // The character's primary kit when there is more than one.
    private static string? RotationKit(CharacterRecord member)
    {
        var variants = member.Variants;
        // The primary kit is the default variant when set, then "original" if listed, then the
        // first variant.
        var first = member.DefaultVariant.Length > 0
            ? member.DefaultVariant
            : variants.Contains("original") ? "original" : variants.FirstOrDefault();
        // The kit is returned only when some other variant differs from it: ["original","alt"]
        // gives "original", while ["original"] alone gives null and no skills are filtered out.
        return first is not null && 1 + variants.Count(v => v != first) > 1 ? first : null;
    }

    /// <summary>
    /// Null when the team gives this id no rank.
    /// </summary>
    private static int? RankOf(AiTeam team, string id)
        => team.Ranks.TryGetValue(id, out var rank) ? rank : (int?)null;

    /// <summary>
    /// Empty when there is no rank; otherwise the label is worded per game.
    /// </summary>
    private static string RankLabelOf(AiTeam team, string id, string game)
        => RankOf(team, id) is { } rank ? SkillMarkers.RankLabel(game, rank) : "";

    private static IReadOnlyList<OverviewStatGoal> StatGoals(CharacterAi? ai, CharacterCatalog catalog,
        System.Func<string, int, string> annotate)
    {
        // A null AI or no goals gives an empty list.
        if (ai is null || ai.StatGoals.Count == 0) return System.Array.Empty<OverviewStatGoal>();

        var result = new List<OverviewStatGoal>();
        // The same stat listed twice would draw its bar twice.
        var seen = new HashSet<string>(System.StringComparer.Ordinal);
        string Note(string? text) => annotate(GameTextFormatter.StripMarkup(text ?? "").Trim(), -1);
        foreach (var goal in ai.StatGoals)
        {
            var key = goal.Stat ?? "";
            // Skips stats the catalog doesn't name or names blank; the duplicate check runs last,
            // so a skipped unknown stat is never recorded as seen.
            if (!catalog.Stats.TryGetValue(key, out var wiki) || string.IsNullOrWhiteSpace(wiki) || !seen.Add(key))
                continue;
            // The catalog's short stat name is preferred over the trimmed full name.
            var shortName = catalog.StatsShort.TryGetValue(key, out var s) ? s : wiki.Trim();
            // Both language notes are cleaned and annotated; if the result is empty, the shared
            // Empty value is stored instead.
            var note = new AiLocalized { En = Note(goal.Note?.En), Pl = Note(goal.Note?.Pl) };

            result.Add(new OverviewStatGoal
            {
                Stat = shortName,
                Min = goal.Min,
                Max = goal.Max,
                Unit = goal.Unit ?? "",
                Open = goal.Open,
                Note = note.IsEmpty ? AiLocalized.Empty : note,
            });
        }

        return result;
    }

    /// <summary>
    /// Role, rank and rank label are read from each host team's entries under this character's id.
    /// </summary>
    private static IReadOnlyList<OverviewTeamHost> TeamHosts(CharacterRecord record, CharacterCatalog catalog,
        System.Func<string, int, string> annotate)
        => CharacterTeamIndex.HostsOf(catalog, record.Id).Select(h => new OverviewTeamHost
        {
            HostId = h.Host.Id,
            HostName = h.Host.Name,
            IconUrl = catalog.IconUrl(IconKind.Character, h.Host.Icon),
            TeamName = GameTextFormatter.StripMarkup(h.Team.Name.Pick()),
            Role = h.Team.Roles.TryGetValue(record.Id, out var r) ? annotate(GameTextFormatter.StripMarkup(r.Pick()), -1) : "",
            Rank = RankOf(h.Team, record.Id),
            RankLabel = RankLabelOf(h.Team, record.Id, catalog.Game),
        }).ToList();

    private static readonly string[] SlotOrder =
        ["best", "budget", "alternative", "upcoming", "earlier"];

    /// <summary>
    /// Position in SlotOrder, e.g. "budget" gives 1; null or an unlisted slot gives 5, which sorts
    /// after every listed one.
    /// </summary>
    internal static int SlotRank(string? slot)
    {
        var i = System.Array.IndexOf(SlotOrder, slot);
        return i >= 0 ? i : SlotOrder.Length;
    }

    /// <summary>
    /// Picks among teams with at least two catalog-known members and a non-empty English role for
    /// this character, lowest slot rank first; OrderBy is stable, so ties keep list order.
    /// </summary>
    private static string TeamRole(CharacterRecord record, CharacterCatalog catalog)
    {
        if (record.Ai is null) return "";
        var pick = record.Ai.Teams
            .Where(t => t.Members.Count(id => catalog.Find(id) is not null) >= 2
                        && t.Roles.TryGetValue(record.Id, out var role) && role.En.Length > 0)
            .OrderBy(t => SlotRank(t.Slot))
            .FirstOrDefault();
        return pick is null ? "" : GameTextFormatter.StripMarkup(pick.Roles[record.Id].Pick());
    }

    /// <summary>
    /// The Polish text wins when it satisfies the test, then the English; neither gives null.
    /// </summary>
    private static AiText? PickAiText(CharacterAi? ai, System.Func<AiText, bool> has) =>
        ai is null ? null
            : ai.Pl is not null && has(ai.Pl) ? ai.Pl
            : ai.En is not null && has(ai.En) ? ai.En
            : null;

    /// <summary>
    /// Reads the line for this skill index from the chosen AI text; none gives "".
    /// </summary>
    private static string AiLine(CharacterAi? ai, int skillIndex)
    {
        var copy = PickAiText(ai, t => t.Skills.ContainsKey(skillIndex));
        return copy?.Skills.TryGetValue(skillIndex, out var line) == true
            ? GameTextFormatter.StripMarkup(line)
            : "";
    }
}
