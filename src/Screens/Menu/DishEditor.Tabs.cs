/*
 * Builds the Options tab: the options stop section first, then the variant groups with their named
 * variants and price deltas, then the priced add-ons. Every field and button sends its change
 * through Set as a function of the latest draft, addressing groups, variants and add-ons by
 * position. Typing leaves the tab as it is, while adding and deleting pass rerender so the rows
 * are rebuilt with their new indices.
 */
using System.Buffers;
using BrareTec.Common;
using BrareTec.Menu;
using BrareTec.Screens.PhotoEnhance;
using BrareTec.Session;
using BrareTec.Strings;
using BrareTec.Ui;
using Garvora.Core.Models;
using Garvora.Platform.Notifications;
using Garvora.Sync;
using Garvora.UI.Controls;
using Garvora.UI.Foundation;
using Garvora.UI.Theme;
using WpfControls = System.Windows.Controls;
using WpfMedia = System.Windows.Media;
using WpfMedia3D = System.Windows.Media.Media3D;

namespace BrareTec.Screens.Menu;

// -- Options tab -------------------------------------------------------------

partial class DishEditor
{
    private void OptionsTab(WpfControls.StackPanel p, EditableDish d)
    {
        OptionStopSection(p, d);

        // Variant groups, each with options carrying a price delta.
        p.Children.Add(Heading(BusinessStrings.VariantGroups));
        for (int gi = 0; gi < d.VariantGroups.Count; gi++)
        {
            // The loop counter is copied because a for variable is shared across iterations;
            // without the copy every lambda would see the final count.
            int g = gi;
            VariantGroup grp = d.VariantGroups[g];
            WpfControls.StackPanel box = new();
            // Edits index the current draft by g instead of using grp, so they build on earlier
            // edits to the same group.
            box.Children.Add(Line(MenuFields.Labeled(BusinessStrings.GroupName, grp.Name,
                v => Set(x => x with { VariantGroups = SetAt(x.VariantGroups, g, x.VariantGroups[g] with { Name = v }) })),
                DeleteButton(() => Set(x => x with { VariantGroups = RemoveAt(x.VariantGroups, g) }, rerender: true))));
            for (int vi = 0; vi < grp.Variants.Count; vi++)
            {
                int v = vi;
                Variant var = grp.Variants[v];
                box.Children.Add(Line(
                    MenuFields.Labeled(BusinessStrings.VariantName, var.Name, val =>
                        Set(x => x with { VariantGroups = SetAt(x.VariantGroups, g, x.VariantGroups[g] with
                        {
                            Variants = SetAt(x.VariantGroups[g].Variants, v, x.VariantGroups[g].Variants[v] with { Name = val }),
                        }) })),
                    MenuFields.Labeled(BusinessStrings.PriceDelta, var.Price == 0 ? "" : MenuFormat.TrimNum(var.Price),
                        val => Set(x => x with { VariantGroups = SetAt(x.VariantGroups, g, x.VariantGroups[g] with
                        {
                            Variants = SetAt(x.VariantGroups[g].Variants, v, x.VariantGroups[g].Variants[v] with { Price = MenuFormat.ParseNum(val) ?? 0 }),
                        }) }), width: 110),
                    DeleteButton(() => Set(x => x with { VariantGroups = SetAt(x.VariantGroups, g, x.VariantGroups[g] with
                    {
                        Variants = RemoveAt(x.VariantGroups[g].Variants, v),
                    }) }, rerender: true))));
            }
            // New variants get a session-clock id, an empty name and a zero delta, and the
            // rerender adds their row.
            box.Children.Add(Link(BusinessStrings.AddVariant, () => Set(x => x with
            {
                VariantGroups = SetAt(x.VariantGroups, g, x.VariantGroups[g] with
                {
                    Variants = [.. x.VariantGroups[g].Variants,
                        new Variant(MenuFormat.NewId("v", _home.Session.Env.NowMs()), "", 0)],
                }),
            }, rerender: true)));
            p.Children.Add(Card(box));
        }
        // New groups get a fresh id and start with no variants.
        p.Children.Add(Link(BusinessStrings.AddVariantGroup, () => Set(x => x with
        {
            VariantGroups = [.. x.VariantGroups,
                new VariantGroup(MenuFormat.NewId("g", _home.Session.Env.NowMs()), "", false, [])],
        }, rerender: true), testId: "add-variant-group"));

        // -- Add-ons: priced extras ------------------------------------------
        p.Children.Add(Ux.Divider());
        p.Children.Add(Heading(BusinessStrings.Addons));
        // Add-ons use the same per-index pattern as variants, copying the counter for each row's
        // lambdas.
        for (int ai = 0; ai < d.Addons.Count; ai++)
        {
            int a = ai;
            AddOn ao = d.Addons[a];
            p.Children.Add(Line(
                MenuFields.Labeled(BusinessStrings.VariantName, ao.Name, v =>
                    Set(x => x with { Addons = SetAt(x.Addons, a, x.Addons[a] with { Name = v }) })),
                MenuFields.Labeled(BusinessStrings.Price, ao.Price == 0 ? "" : MenuFormat.TrimNum(ao.Price), v =>
                    Set(x => x with { Addons = SetAt(x.Addons, a, x.Addons[a] with { Price = MenuFormat.ParseNum(v) ?? 0 }) }), width: 110),
                DeleteButton(() => Set(x => x with { Addons = RemoveAt(x.Addons, a) }, rerender: true))));
        }
        p.Children.Add(Link(BusinessStrings.AddAddon, () => Set(x => x with
        {
            Addons = [.. x.Addons,
                new AddOn(MenuFormat.NewId("a", _home.Session.Env.NowMs()), "", 0)],
        }, rerender: true)));
    }
}
