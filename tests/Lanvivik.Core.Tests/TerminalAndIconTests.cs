using Lanvivik.Core.Icons;
using Lanvivik.Core.Terminal;

namespace Lanvivik.Core.Tests;

public class HighlightSetsTests
{
    [Fact]
    public void BundledCiscoSetsColorInterfacesStatesAndWholeWordsOnly()
    {
        Assert.Equal(["cisco-words-dk", "cisco-words", "cisco", "logs"], HighlightSets.All.Select(s => s.Id));
        const string line = "GigabitEthernet0/1 is up, line protocol is down";
        Assert.Equal([(0, 18, "#6CB6FF"), (22, 2, "#4BE06B"), (43, 4, "#FF5F5F")],
            HighlightSets.Match(HighlightSets.Find("CISCO-WORDS-DK")!, line));
        Assert.Equal([(43, 4, "#C00000")], HighlightSets.Match(HighlightSets.Find("cisco-words")!, line).Where(s => s.Offset == 43));
        Assert.Equal([(8, 11, "#5FD7E6")], HighlightSets.Match(HighlightSets.Find("cisco-words-dk")!, "uptime  10.0.0.1/24 link-down"));
    }

    [Fact]
    public void FindPrefersImportedSetsAndStandsAloneChecksBothEnds()
    {
        Assert.Null(HighlightSets.Find(null));
        Assert.Equal("Cisco básico", HighlightSets.Find("CISCO")!.Name);
        var mine = new HighlightSet("Cisco", "Mío", []);
        Assert.Same(mine, HighlightSets.Find("cisco", [mine]));

        Assert.False(HighlightSets.StandsAlone("Downtime", 0, 4));
        Assert.False(HighlightSets.StandsAlone("link-down", 5, 4));
        Assert.True(HighlightSets.StandsAlone("is down:", 3, 4));
        Assert.True(HighlightSets.StandsAlone("up:", 0, 3));

        // The first rule that touches characters keeps them.
        var set = new HighlightSet("t", "t", [new HighlightRule("err-disabled", "#111111"), new HighlightRule("disabled", "#222222"), new HighlightRule("", "#333333")]);
        Assert.Equal([(0, 12, "#111111"), (13, 8, "#222222")], HighlightSets.Match(set, "err-disabled disabled"));
    }
}

public class HighlightTextTests
{
    [Fact]
    public void RulesRoundTripAsLines()
    {
        HighlightRule[] rules = [new("shut|down", "#FF5F5F", true, true), new("Error .*", "", false, false), new("x", "#00FF00")];
        var text = HighlightText.Write(rules);
        Assert.Equal("#FF5F5F w shut|down\n- c Error .*\n#00FF00 - x\n", text);
        Assert.Equal(rules, HighlightText.Parse("; mis reglas\r\n\r\n  " + text.Replace("\n", "\r\n")));
        Assert.Equal("#ABCDEF", HighlightText.Parse("#abcdef cw a").Single().Color);

        var ex = Assert.Throws<FormatException>(() => HighlightText.Parse("#FF0000 w ok\n; nota\nrojo w mal"));
        Assert.StartsWith("Línea 3", ex.Message);
    }
}

public class SecureCrtKeywordsTests
{
    [Fact]
    public void ImportsWordsAndPatternsWithTheLastWordAsDefault()
    {
        const string text = """
            D:"Match Case"=00000001
            "[*]cabecera",00000000,00000000
            "a.b",000000FF,00000000
            "v\d+",0000FF00,00000001
            "([",0000FF00,00000001
            "plain",00FF0000,00000000
            "resto",00FF0000,00000000
            """;
        var set = SecureCrtKeywords.Parse(text, "Mine");
        Assert.Equal("Mine", set.Name);
        Assert.Equal([new HighlightRule(@"a\.b", "#FF0000", false, true), new HighlightRule(@"v\d+", "#00FF00", false, true), new HighlightRule("plain", "", false, true)],
            set.Rules);
        Assert.Equal(set.Id, SecureCrtKeywords.Parse(text.Replace("=00000001", "=00000000"), "mine").Id);
        Assert.True(SecureCrtKeywords.Parse(text.Replace("=00000001", "=00000000"), "mine").Rules[0].IgnoreCase);

        Assert.Throws<FormatException>(() => SecureCrtKeywords.Parse("nada", "x"));
        Assert.Throws<FormatException>(() => SecureCrtKeywords.Parse("\"solo\",00000000,00000000", "x"));
    }
}

public class SvgIconParserTests
{
    [Fact]
    public void KeepsFilledShapesWithTheirTransform()
    {
        const string svg = """
            <svg xmlns="http://www.w3.org/2000/svg" viewBox="0 0 24 24">
              <rect width="24" height="24" fill="#FFF"/>
              <g transform="translate(2 3)"><rect x="1" y="2" width="10" height="4"/></g>
              <circle cx="5" cy="5" r="2" style="fill-rule: evenodd"/>
              <defs><path d="M0 0L1 1Z"/></defs>
              <path d="M10 20 30 40" fill="none" stroke="#000"/>
              <polygon points="0,0 4,0 4,4" transform="scale(2)"/>
            </svg>
            """;
        var shapes = SvgIconParser.Parse(svg);
        Assert.Equal(3, shapes.Count);
        Assert.Equal("M 1 2 h 10 v 4 h -10 Z", shapes[0].Data);
        Assert.Equal([1, 0, 0, 1, 2, 3], shapes[0].Matrix);
        Assert.True(shapes[1].EvenOdd);
        Assert.False(shapes[1].HasTransform);
        Assert.Equal("M 0 0 L 4 0 4 4 Z", shapes[2].Data);
        Assert.Equal([2, 0, 0, 2, 0, 0], shapes[2].Matrix);
    }

    [Theory]
    [InlineData("<svg><path d='M0 0' fill='none' stroke='red'/></svg>", "trazo")]
    [InlineData("<svg><use href='#a'/><line x1='0' y1='0' x2='1' y2='1'/></svg>", "<use>")]
    [InlineData("<svg><rect width='2' height='2' fill='white'/></svg>", "blanco")]
    [InlineData("<svg><g/></svg>", "no contiene")]
    [InlineData("<html/>", "no es un SVG")]
    [InlineData("<svg", "no es un SVG válido")]
    [InlineData("<svg><rect width='1' height='1' transform='spin(3)'/></svg>", "transformación")]
    public void SaysWhyAnIconCannotBeUsed(string svg, string reason) =>
        Assert.Contains(reason, Assert.Throws<SvgIconException>(() => SvgIconParser.Parse(svg)).Message);

    [Theory]
    [InlineData("M0,0h24v24H0Z", "M 0 0 h 24 v 24 H 0 Z")]
    [InlineData("m1 2 3 4", "M 1 2 l 3 4")]
    [InlineData("M0 0a1 1 0 00 1 1", "M 0 0 a 1 1 0 0 0 1 1")]
    [InlineData("M1.234567-2e1", "M 1.2346 -20")]
    public void NormalizesPathData(string data, string normalized) => Assert.Equal(normalized, SvgIconParser.NormalizePath(data));

    [Theory]
    [InlineData("L1 1")]
    [InlineData("M0 0 X1")]
    [InlineData("M0 0Z 1")]
    [InlineData("M0 0 a1 1 0 2 1 1 1")]
    public void RefusesBrokenPathData(string data) => Assert.Throws<SvgIconException>(() => SvgIconParser.NormalizePath(data));
}
