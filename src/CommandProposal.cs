/*
 * Immutable record describing a proposed command with its explanation, risk, warnings and origin.
 */
using System.Collections.Generic;

namespace ModernCmd;

internal sealed record CommandProposal(
    string Command,
    string Explanation,
    string Risk,
    IReadOnlyList<string> Warnings,
    string Shell,
    bool RequiresAdmin,
    string Provider);
