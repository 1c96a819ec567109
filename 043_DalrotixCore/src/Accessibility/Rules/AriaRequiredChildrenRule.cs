using System;
using System.Collections.Frozen;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Dalrotix.Core.Accessibility.Rules
{
    /// <summary>
    /// Flags a node whose WAI-ARIA role requires owned nodes - for example a list must
    /// own a listitem, a row a cell, or a grid a row - when it has none.
    /// </summary>
    internal sealed class AriaRequiredChildrenRule : IAccessibilityRule
    {
        public string Id => "aria-required-children";

        /// <summary>
        /// Each access allocates a new array. Callers get their own copy, so changing it does not
        /// affect other callers.
        /// </summary>
        public IReadOnlyCollection<string> Tags => new[] { "cat.aria", "wcag2a", "wcag131", "EN-301-549", "EN-9.1.3.1" };

        public IReadOnlyCollection<string> ComputedStyles => SnapshotVisibility.Styles;

        private static readonly string[] MenuChildren = ["menuitem", "menuitemcheckbox", "menuitemradio", "menu", "separator"];
        /// <summary>
        /// Required lists the roles that satisfy the constraint when owned directly. Allowed lists
        /// the intermediate roles that may sit between, provided they in turn own a required role.
        /// </summary>
        internal static readonly System.Collections.Frozen.FrozenDictionary<string, (string[] Required, string[] Allowed)> RequiredOwned =
            new Dictionary<string, (string[] Required, string[] Allowed)>(StringComparer.Ordinal)
            {
                ["feed"] = (["article"], []),
                ["grid"] = (["row"], ["rowgroup"]),
                ["list"] = (["listitem"], []),
                ["listbox"] = (["option"], ["group"]),
                ["menu"] = (MenuChildren, ["group"]),
                ["menubar"] = (MenuChildren, ["group"]),
                ["row"] = (["cell", "columnheader", "gridcell", "rowheader"], []),
                ["rowgroup"] = (["row"], []),
                ["suggestion"] = (["deletion", "insertion"], []),
                ["table"] = (["row"], ["rowgroup"]),
                ["tablist"] = (["tab"], []),
                ["tree"] = (["treeitem"], ["group"]),
                ["treegrid"] = (["row"], ["rowgroup"]),
            }.ToFrozenDictionary(StringComparer.Ordinal);

        /// <summary>
        /// These roles fail even with no owned nodes and no text. Every other role in RequiredOwned
        /// passes when it is completely empty.
        /// </summary>
        private static readonly System.Collections.Frozen.FrozenSet<string> FailWhenEmpty =
            new[] { "feed", "row", "suggestion" }.ToFrozenSet(StringComparer.Ordinal);

        public IEnumerable<SnapshotNode> Evaluate(AccessibilitySnapshot snapshot, CancellationToken cancellationToken)
        {
            var failures = new List<SnapshotNode>();
            foreach (var node in AriaRuleSupport.Walk(snapshot, cancellationToken))
            {
                // SingleRole gives no role for this element, so it is skipped. Roles absent from
                // RequiredOwned are skipped as well.
                if (!node.IsElement || AriaRuleSupport.SingleRole(node) is not { } role
                    || !RequiredOwned.TryGetValue(role, out var required)
                    || !SnapshotVisibility.IsVisibleToScreenReaders(node))
                    continue;
                if (Fails(node, role, required, cancellationToken))
                    failures.Add(node);
            }
            return failures;
        }

        private static bool Fails(SnapshotNode parent, string role, (string[] Required, string[] Allowed) required, CancellationToken token)
        {
            var ownsRequired = false;
            var ownsText = false;
            var work = 0;
            // Visit the node's owned descendants depth first; a generic container fails the
            // check if it carries global ARIA or is focusable, otherwise it is looked through.
            var pending = new Stack<SnapshotNode>();
            // The starts are pushed in reverse so they pop in their original order: DOM children
            // first, then aria-owns targets.
            foreach (var start in OwnedStarts(parent).Reverse())
                pending.Push(start);

            while (pending.Count > 0)
            {
                // Cancellation is polled once every 1024 visited nodes rather than on every pop,
                // which keeps the check cheap on large trees.
                if (++work % 1024 == 0)
                    token.ThrowIfCancellationRequested();
                var child = pending.Pop();
                if (child.IsText)
                {
                    ownsText |= !RuleSupport.IsBlank(child.NodeValue) && SnapshotVisibility.IsVisibleToScreenReaders(child);
                    continue;
                }
                if (!child.IsElement || !SnapshotVisibility.IsVisibleToScreenReaders(child))
                    continue;

                var childRole = AriaRuleSupport.Role(child);
                if (childRole is null or "none" or "presentation")
                {
                    // No ARIA role: a generic container breaks the constraint if it is
                    // labelled or focusable, otherwise look through it.
                    if (AriaRuleSupport.HasGlobalAriaAttribute(child) || AriaRuleSupport.IsFocusable(child))
                        return true;
                    // Pushing a node's children reverses them the same way, so descendants are
                    // still visited in document order.
                    PushChildren(child, pending);
                    continue;
                }
                // Required nodes are not descended into, so their own contents never affect this
                // check.
                if (required.Required.Contains(childRole, StringComparer.Ordinal))
                {
                    ownsRequired = true;
                    continue;
                }
                if (required.Allowed.Contains(childRole, StringComparer.Ordinal))
                {
                    // An allowed intermediate such as group counts only if it owns required roles
                    // itself, with nothing but roleless or presentational nodes in between. An
                    // empty group fails the parent.
                    if (!OwnsAllowedThrough(child, required.Required, token))
                        return true;
                    ownsRequired = true;
                    continue;
                }
                // Any role that is neither required nor allowed fails the whole node at once, even
                // if a required child has already been seen.
                return true;
            }

            // An owner marked aria-busy="true" never fails when it lacks required nodes, because
            // its content is taken to be still loading. Any disallowed child found earlier has
            // already returned true, so the busy flag does not excuse that.
            if (ownsRequired || string.Equals(parent.Attr("aria-busy"), "true", StringComparison.Ordinal))
                return false;
            // Owning nothing is a failure only if visible non-blank text sits directly among the
            // owned nodes, or if the role is in FailWhenEmpty. For example, an empty list passes
            // but an empty row fails.
            return ownsText || FailWhenEmpty.Contains(role);
        }

        /// <summary>
        /// A group-like child qualifies if it owns a required role all the way down. Only
        /// roleless or presentational nodes are looked through - nothing else may sit in between.
        /// </summary>
        private static bool OwnsAllowedThrough(SnapshotNode group, string[] allowed, CancellationToken token)
        {
            var pending = new Stack<SnapshotNode>();
            PushChildren(group, pending);
            var ownsAllowed = false;
            var work = 0;
            while (pending.Count > 0)
            {
                if (++work % 1024 == 0)
                    token.ThrowIfCancellationRequested();
                var child = pending.Pop();
                if (!child.IsElement || !SnapshotVisibility.IsVisibleToScreenReaders(child))
                    continue;
                var childRole = AriaRuleSupport.Role(child);
                // Unlike Fails, a roleless node here is looked through even if it is focusable or
                // carries global ARIA.
                if (childRole is null or "none" or "presentation")
                {
                    PushChildren(child, pending);
                    continue;
                }
                // The first role outside the list ends the search with false, even if a matching
                // role was already seen.
                if (!allowed.Contains(childRole, StringComparer.Ordinal))
                    return false;
                ownsAllowed = true;
            }
            // A subtree with no roled element at all returns false.
            return ownsAllowed;
        }

        /// <summary>Children in document order, then the aria-owns targets in attribute order.</summary>
        private static IEnumerable<SnapshotNode> OwnedStarts(SnapshotNode parent)
        {
            // A child with a different DocumentIndex belongs to another document and is not
            // treated as owned.
            foreach (var child in parent.Children)
                if (child.DocumentIndex == parent.DocumentIndex)
                    yield return child;
            foreach (var token in AriaRuleSupport.Tokens(parent.Attr("aria-owns")))
                if (AriaRuleSupport.FindById(parent, token, CancellationToken.None) is { } owned)
                    yield return owned;
        }

        private static void PushChildren(SnapshotNode node, Stack<SnapshotNode> pending)
        {
            var children = node.Children;
            for (var i = children.Count - 1; i >= 0; i--)
                if (children[i].DocumentIndex == node.DocumentIndex)
                    pending.Push(children[i]);
        }
    }

    /// <summary>
    /// Flags a node whose WAI-ARIA role must be owned by a particular parent - for example a
    /// listitem outside a list, or a cell outside a row.
    /// </summary>
    internal sealed class AriaRequiredParentRule : IAccessibilityRule
    {
        public string Id => "aria-required-parent";

        public IReadOnlyCollection<string> Tags => new[] { "cat.aria", "wcag2a", "wcag131", "EN-301-549", "EN-9.1.3.1" };

        public IReadOnlyCollection<string> ComputedStyles => SnapshotVisibility.Styles;

        /// <summary>
        /// Required lists the owner roles that satisfy the node directly. Allowed lists the roles
        /// that count once group owners have been climbed past. An empty Allowed disables the climb
        /// through groups.
        /// </summary>
        internal static readonly System.Collections.Frozen.FrozenDictionary<string, (string[] Required, string[] Allowed)> RequiredContext =
            new Dictionary<string, (string[] Required, string[] Allowed)>(StringComparer.Ordinal)
            {
                ["caption"] = (["figure", "grid", "table", "treegrid"], []),
                ["cell"] = (["row"], []),
                ["columnheader"] = (["row"], []),
                ["gridcell"] = (["row"], []),
                ["listitem"] = (["list"], []),
                ["menuitem"] = (["menu", "menubar"], ["menu", "menubar"]),
                ["menuitemcheckbox"] = (["menu", "menubar"], ["menu", "menubar"]),
                ["menuitemradio"] = (["menu", "menubar"], ["menu", "menubar"]),
                ["option"] = (["listbox"], ["listbox"]),
                ["row"] = (["grid", "rowgroup", "table", "treegrid"], []),
                ["rowgroup"] = (["grid", "table", "treegrid"], []),
                ["rowheader"] = (["row"], []),
                ["tab"] = (["tablist"], []),
                ["treeitem"] = (["tree"], ["tree", "treeitem"]),
            }.ToFrozenDictionary(StringComparer.Ordinal);

        public IEnumerable<SnapshotNode> Evaluate(AccessibilitySnapshot snapshot, CancellationToken cancellationToken)
        {
            var failures = new List<SnapshotNode>();
            Dictionary<(int DocumentIndex, string Id), SnapshotNode>? ariaOwners = null;
            foreach (var node in AriaRuleSupport.Walk(snapshot, cancellationToken))
            {
                // As in the children rule, only elements whose single role has a parent
                // requirement are checked.
                if (!node.IsElement || AriaRuleSupport.SingleRole(node) is not { } role
                    || !RequiredContext.TryGetValue(role, out var required)
                    || !SnapshotVisibility.IsVisibleToScreenReaders(node))
                    continue;
                // The owner map needs a full pass over the snapshot, so it is built only once and
                // only when some node actually needs a parent check.
                ariaOwners ??= AriaOwners(snapshot, cancellationToken);
                var owner = Owner(node, ariaOwners, cancellationToken);
                var ownerRole = owner is { } parent ? AriaRuleSupport.Role(parent) : null;
                // A node with no owner, or whose owner has no role, fails.
                var valid = ownerRole is not null && required.Required.Contains(ownerRole, StringComparer.Ordinal);
                // Only roles with a non-empty Allowed list may reach their context through group.
                // For the other roles, a group owner fails outright.
                if (!valid && ownerRole is "group" && required.Allowed.Length > 0)
                {
                    // Groups between the two are looked through; the first owner that is not a
                    // group must have one of the allowed roles.
                    var through = owner;
                    // The hop cap ends the walk on an aria-owns cycle made only of groups. If the
                    // cap is reached, through is still a group, which is not in any Allowed list,
                    // so the node fails.
                    for (var hops = 0; hops < 10_000 && through is { } container
                                       && AriaRuleSupport.Role(container) == "group"; hops++)
                        through = Owner(container, ariaOwners, cancellationToken);
                    valid = through is { } outer
                            && AriaRuleSupport.Role(outer) is { } outerRole
                            && required.Allowed.Contains(outerRole, StringComparer.Ordinal);
                }
                if (!valid)
                    failures.Add(node);
            }
            return failures;
        }

        /// <summary>
        /// The node that owns this element: the element that points at it through
        /// aria-owns, or else its parent element. A presentational owner is skipped
        /// entirely - so a row under role=presentation satisfies a required parent of treegrid.
        /// </summary>
        private static SnapshotNode? Owner(
            SnapshotNode element,
            Dictionary<(int DocumentIndex, string Id), SnapshotNode> owners,
            CancellationToken cancellationToken)
        {
            var current = element;
            // The 10_000 hop cap stops a cycle of presentational owners linked by aria-owns from
            // looping forever. Reaching the cap returns null, the same as having no owner.
            for (var hops = 0; hops < 10_000; hops++)
            {
                // This check fires at hops 1023, 2047 and so on, so short walks never pay for a
                // cancellation check.
                if (hops % 1024 == 1023)
                    cancellationToken.ThrowIfCancellationRequested();
                // An element another node points at through aria-owns reports that node as its parent.
                SnapshotNode? ownOwner = null;
                // An aria-owns claim takes precedence over the DOM parent. The id is looked up
                // within the element's own DocumentIndex, so a claim from another document does
                // not apply.
                if (current.Attr("id") is { Length: > 0 } nodeId
                    && owners.TryGetValue((current.DocumentIndex, nodeId), out var assigner))
                    ownOwner = assigner;
                else if (current.Parent is { IsElement: true } parent && parent.DocumentIndex == current.DocumentIndex)
                    ownOwner = parent;
                if (ownOwner is not { } owner)
                    return null;
                var r = AriaRuleSupport.Role(owner);
                // Roleless, none and presentation owners are climbed past. The first owner with
                // any other role is returned, even if that role is wrong for the node.
                if (r is not (null or "none" or "presentation"))
                    return owner;
                current = owner;
            }
            return null;
        }

        /// <summary>
        /// For every node id named by some aria-owns attribute, the element that uses it.
        /// </summary>
        private static Dictionary<(int DocumentIndex, string Id), SnapshotNode> AriaOwners(
            AccessibilitySnapshot snapshot,
            CancellationToken cancellationToken)
        {
            var owners = new Dictionary<(int DocumentIndex, string Id), SnapshotNode>();
            foreach (var node in snapshot.Descendants(cancellationToken))
                if (node.IsElement)
                    foreach (var id in AriaRuleSupport.Tokens(node.Attr("aria-owns")))
                        owners.TryAdd((node.DocumentIndex, id), node);
            return owners;
        }
    }

    /// <summary>
    /// Flags an aria-roledescription that falls outside both of the rules the ARIA specification
    /// attaches to it - WCAG 4.1.2. The description may only be given on an element that has a
    /// semantic role, and that role may not be <c>none</c> or <c>presentation</c>.
    /// </summary>
    /// <remarks>
    /// The spec defines failure the other way round - the role must be <c>article</c>, a landmark,
    /// or one of the widget roles that authors are allowed to customise - so a structural role
    /// such as <c>region</c> or <c>generic</c> fails. This rule is deliberately narrower and flags
    /// only the two cases with no ARIA meaning at all: with no role the description is unreachable,
    /// and <c>none</c> or <c>presentation</c> removes the semantics the description was attached to.
    /// Anything else, including a structural role, is left alone as not provably wrong.
    /// </remarks>
    internal sealed class AriaRoledescriptionRule : IAccessibilityRule
    {
        public string Id => "aria-roledescription";

        public IReadOnlyCollection<string> Tags => new[] { "cat.aria", "wcag2a", "wcag412", "EN-301-549", "EN-9.4.1.2", "deprecated" };

        public IReadOnlyCollection<string> ComputedStyles => SnapshotVisibility.Styles;

        public IEnumerable<SnapshotNode> Evaluate(AccessibilitySnapshot snapshot, CancellationToken cancellationToken)
        {
            return AriaRuleSupport.Walk(snapshot, cancellationToken)
                .Where(n => n.IsElement
                            && n.Attr("aria-roledescription") is not null
                            && AriaRuleSupport.Role(n) is null or "none" or "presentation"
                            && SnapshotVisibility.IsVisibleToScreenReaders(n))
                .ToList();
        }
    }

    /// <summary>
    /// Flags an element whose role attribute names no known WAI-ARIA role, or names an
    /// abstract role.
    /// </summary>
    internal sealed class AriaRolesRule : IAccessibilityRule
    {
        public string Id => "aria-roles";

        public IReadOnlyCollection<string> Tags => new[] { "cat.aria", "wcag2a", "wcag412", "EN-301-549", "EN-9.4.1.2" };

        public IReadOnlyCollection<string> ComputedStyles => SnapshotVisibility.Styles;

        public IEnumerable<SnapshotNode> Evaluate(AccessibilitySnapshot snapshot, CancellationToken cancellationToken)
        {
            return snapshot.Descendants(cancellationToken)
                .Where(n => n.IsElement && AriaRuleSupport.RoleTokens(n) is { Length: > 0 } tokens
                            && Fails(tokens) && SnapshotVisibility.IsVisibleToScreenReaders(n))
                .ToList();
        }

        private static bool Fails(string[] tokens)
        {
            // Tokens are lowercased only for the known-role lookup; the abstract-role check gets
            // them unchanged. If any token is a known role, the element fails only when some token
            // is abstract. For example, "foo button" passes, but "foo bar" fails because no token
            // is known.
            if (tokens.Any(t => AriaRuleSupport.IsKnownRole(t.ToLowerInvariant())))
                return tokens.Any(AriaRuleSupport.IsAbstractRole);
            return true;
        }
    }
}
