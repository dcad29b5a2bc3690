/*
 * Calls the plugin's shaper and reordering directly: tatweel joins its neighbours, and shaped or
 * purely left-to-right input comes back as the same string instance.
 */
using DalvoNex;
using Xunit;

// The rules that the jobs rest on, called directly.
public class RuleTests
{
    [Fact]
    public void Shape_TatweelJoins_ShapedTextUnchanged()
    {
        Assert.Equal("\uFE91\u0640\uFE90", Arabic.Shape("\u0628\u0640\u0628"));
        var shaped = Arabic.Shape("\u0645\u0631\u062d\u0628\u0627");
        Assert.Same(shaped, Arabic.Shape(shaped));
    }

    [Fact]
    public void Visual_TrailingNeutralsGoToTheRtlSide_LtrUntouched()
    {
        Assert.Equal(".A \uFE8F", Bidi.Visual("\uFE8F A."));
        var latin = "A (b) 42%";
        Assert.Same(latin, Bidi.Visual(latin));
    }
}
