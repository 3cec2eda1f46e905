/*
 * Checks how a typed list of allowed link domains is parsed and which web links the till refuses
 * to open, with the reason given for each refused link.
 */
using Garvora.Pos.Service.WebLinks;
using Xunit;

namespace Garvora.Tests.Taking;

/// <summary>Which of the location's web links the till opens in the browser.</summary>
public sealed class WebLinksRulesTests
{
    [Fact]
    public void OnlyHttpsLinksWithoutCredentialsToTheListedDomainsOpen()
    {
        // A full URL is reduced to its lower-cased host, and an internationalised name is kept in
        // its Unicode form.
        var (domains, bad) = PosWebLinks.ParseDomainsInput("https://Wiki.Example.com/start, пример.рф\nnot-a-domain");
        Assert.Equal(["wiki.example.com", "пример.рф"], domains);
        Assert.Equal(["not-a-domain"], bad);

        Assert.Null(PosWebLinks.Reject("https://docs.wiki.example.com/a?b=1", domains));
        Assert.Null(PosWebLinks.Reject("https://Пример.рф/меню", domains));
        // A subdomain of a listed domain passes, but evilwiki only shares a text suffix and is
        // refused.
        Assert.Equal(PosLinkReject.Domain, PosWebLinks.Reject("https://evilwiki.example.com/", domains));
        Assert.Equal(PosLinkReject.NotHttps, PosWebLinks.Reject("http://wiki.example.com/", domains));
        Assert.Equal(PosLinkReject.UserInfo, PosWebLinks.Reject("https://me:pw@wiki.example.com/", domains));
        Assert.Equal(PosLinkReject.Invalid, PosWebLinks.Reject("wiki.example.com/page", domains));
    }
}
