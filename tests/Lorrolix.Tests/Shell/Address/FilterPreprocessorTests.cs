/*
 * Checks that FilterPreprocessor keeps or drops lines according to !#if conditions and throws on
 * malformed blocks.
 */
using System.IO;
using Lorrolix.Shell;
using Xunit;

namespace Lorrolix.Tests.Shell.Address;

public class FilterPreprocessorTests
{
    [Fact]
    public void KeepsBranchesByThreeValuedConditions()
    {
        // With ext_ublock true and off false, the first condition holds, so b stays and c goes;
        // unknown is neither true nor false, so both d and e stay.
        var text = "a\n!#if ext_ublock && !off\nb\n!#else\nc\n!#endif\n!#if unknown\nd\n!#else\ne\n!#endif\n";
        var lines = FilterPreprocessor.Apply(text, ["ext_ublock"], ["off"])
            .Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries);
        Assert.Equal(["a", "b", "d", "e"], lines);
    }

    [Fact]
    public void RejectsMalformedConditionals()
    {
        // An unclosed !#if, a stray !#else and two names with no operator between them each throw
        // InvalidDataException.
        Assert.Throws<InvalidDataException>(() => FilterPreprocessor.Apply("!#if a\nx\n", [], []));
        Assert.Throws<InvalidDataException>(() => FilterPreprocessor.Apply("!#else\n", [], []));
        Assert.Throws<InvalidDataException>(() => FilterPreprocessor.Apply("!#if a b\n!#endif\n", [], []));
    }
}
