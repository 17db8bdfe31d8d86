/*
 * Three enums qualify a glossary entry: its form, how widely corrections apply, and how strictly
 * the translation must follow it. Their defaults are Official, Exact and Exact.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LiveCaptionsTranslator.models;

/// <summary>专有名词中的表达语义。</summary>
public enum GlossaryFormKind
{
    Official,
    Alias
}

/// <summary>专有名词校正时的判断范围。</summary>
public enum GlossaryCorrectionScope
{
    Exact,
    WordBoundary,
    ShortUtterance,
    WholeSegment
}

/// <summary>专有名词词条要求的翻译约束。</summary>
public enum GlossaryTranslationConstraint
{
    Exact,
    Preferred,
    Semantic,
    None
}
