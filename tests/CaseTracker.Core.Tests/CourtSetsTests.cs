/*
 * Exercises court-set handling at two levels: a client that saves, lists and plans sets over a
 * scripted HTTP fake, and an in-memory selection that removes duplicate courts, enforces an item
 * cap and writes itself into a request. The HTTP tests route each call by method and path, then
 * check both the parsed results and the request bodies, found by their position in the call order.
 * The validation tests check three things: refusals happen before anything is sent, a refused bulk
 * add leaves the selection unchanged, and editing a regional selection keeps the fields the editor
 * does not manage.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using CaseTracker.Core.Parsing;

namespace CaseTracker.Core.Tests;

public class CourtSetsTests
{
    /// <summary>
    /// Builds a set item that wraps one court; code, website and external id default to null, which
    /// lets the selection test add two courts with the same name.
    /// </summary>
    static CourtSetItem Court(string name, string? code = null, string? website = null, int? externalId = null) =>
        new() { Court = new CourtSetCourt { Name = name, Code = code, Website = website, ExternalId = externalId } };

    [Fact]
    public async Task CourtSetsAreSavedListedAndPlanned()
    {
        // Routes each request by method and path. The save route echoes the posted body back with
        // a guid added, so the returned set reflects what the client sent, and any unrouted call
        // gets a 404.
        var http = new FakeHttp((request, body) => (request.Method.Method, request.RequestUri!.AbsolutePath) switch
        {
            ("GET", "/sync/v1/court-sets/features") => FakeHttp.Json("""{"court_sets":true,"saved_sets":1,"instances":0,"max_targets":50}"""),
            ("POST", "/sync/v1/court-sets") => FakeHttp.Json(JsonNode.Parse(body)!.AsObject().Apply(o => o["guid"] = "6c0d0000-0000-4000-8000-000000000006").ToJsonString()),
            ("GET", "/sync/v1/court-sets") => FakeHttp.Json("""{"items":[{"guid":"6c0d0000-0000-4000-8000-000000000006","title":"Москва","items":[{"kind":"portal","portal":"moscow"}]}]}"""),
            ("POST", "/sync/v1/court-sets/plan") => FakeHttp.Json("""
                {"summary":{"targets":9,"searches":4},"targets_total":12,"too_many":0,"max_targets":50,
                 "skipped":[{"title":"Суд А","reason":"no_website"}],"gaps":[{"reason":"новая причина"}],"notes":["Проверьте виды дел"]}
                """),
            _ => FakeHttp.Json("{}", System.Net.HttpStatusCode.NotFound)
        });
        using var client = new SoltedexClient(SoltedexSyncTests.Session, http);
        var sets = new CourtSetsClient(client);
        var portal = new CourtSetItem { Kind = "portal", Portal = "moscow" };

        // The calls run in a fixed order, so the recorded requests are features at index 0, save
        // at 1, list at 2 and plan at 3; the body checks below depend on that order.
        var features = await sets.FeaturesAsync();
        var saved = await sets.SaveAsync(" Москва ", [portal]);
        var listed = Assert.Single(await sets.SavedAsync());
        var plan = await sets.PlanAsync([portal], "[\"civil\"]");

        // The feature flags come from mixed JSON: court_sets is a boolean, while saved_sets 1 and
        // instances 0 are counts that read as true and false; max_targets passes through as 50.
        Assert.Equal(new CourtSetFeatures(true, true, false, 50), features);
        var sent = JsonNode.Parse(http.Requests[1].Body)!;
        // The title arrives trimmed of the spaces that were passed to SaveAsync.
        Assert.Equal(("Москва", "moscow"), (sent["title"]!.GetValue<string>(), sent["items"]![0]!["portal"]!.GetValue<string>()));
        Assert.Equal((saved.Id, "Москва", "moscow"), (listed.Id, listed.Title, Assert.Single(listed.Items).Portal));
        // The process-type argument is a JSON array string, and its first element arrives as the
        // first entry of process_types.
        Assert.Equal("civil", JsonNode.Parse(http.Requests[3].Body)!["process_types"]![0]!.GetValue<string>());
        // Targets takes targets_total (12) rather than summary.targets (9), Searches comes from
        // the summary, and too_many 0 reads as false.
        Assert.Equal((12, 4, false, 50), (plan.Targets, plan.Searches, plan.TooMany, plan.MaxTargets));
        // Warnings join, in this order: skipped courts as title plus a text for the reason code,
        // gap reasons as given, and notes.
        Assert.Equal(["Суд А: в справочнике отсутствует сайт суда", "новая причина", "Проверьте виды дел"], plan.Warnings);
    }

    [Fact]
    public async Task OversizedOrUntitledSetIsRefusedBeforeSending()
    {
        var http = new FakeHttp((_, _) => FakeHttp.Json("{}"));
        var sets = new CourtSetsClient(new SoltedexClient(SoltedexSyncTests.Session, http));
        var many = Enumerable.Range(0, CourtSelection.MaxItems + 1).Select(i => Court("Суд " + i)).ToList();

        await Assert.ThrowsAsync<ArgumentException>(() => sets.SaveAsync(" ", [Court("Суд")]));
        await Assert.ThrowsAsync<ArgumentException>(() => sets.SaveAsync("Много", many));
        await Assert.ThrowsAsync<ArgumentException>(() => sets.PlanAsync(many, "\"all\""));
        // No request reached the handler, so every refusal above happens before any HTTP call.
        Assert.Empty(http.Requests);
    }

    [Fact]
    public void SelectionKeepsOneEntryPerCourtAndAppliesToTheRequest()
    {
        var request = new Observation { CourtUrl = "https://mos-gorsud.ru/rs/tverskoy", CourtName = "" };
        // A request that carries a single court URL but no court name becomes a selection whose
        // first item stands for that court, under a generic label.
        var selection = CourtSelection.From(request);
        var original = Court("Мещанский", code: "77RS0017");

        Assert.True(selection.Add(original));
        // Duplicate by court code: the code is compared after trimming and ignoring case, so the
        // longer name does not make a new entry.
        Assert.False(selection.Add(Court("Мещанский районный суд", code: " 77rs0017 ")));
        // A website that differs from the request's court URL only in scheme, letter case and
        // trailing slash counts as the court already selected.
        Assert.False(selection.Add(Court("Тверской", website: "mos-gorsud.ru/rs/Tverskoy/")));
        // Courts with neither code nor website have nothing to compare, so the same name is
        // accepted twice, each time with its own Id.
        Assert.True(selection.Add(Court("Без сайта")));
        Assert.True(selection.Add(Court("Без сайта")));
        Assert.NotEqual(original.Id, selection.Items[1].Id);
        // Saved items are checked against each other by external id and against the selection by
        // code, so only the first of the three is added.
        selection.AddSaved([Court("Суд 1", externalId: 7), Court("Суд 1 копия", externalId: 7), Court("Мещанский", code: "77RS0017")]);

        Assert.Equal(["Суд из прежнего запроса", "Мещанский", "Без сайта", "Без сайта", "Суд 1"], selection.Items.Select(i => i.Court!.Name));
        // Apply writes the five items into the request's court list and clears the single court
        // URL; reading the request back gives the same five items.
        selection.Apply(request);
        Assert.Equal(("", 5), (request.CourtUrl, request.Courts.Count));
        Assert.Equal(5, CourtSelection.From(request).Items.Count);
        // The server's copy holds the list; emptying it for one court keeps that court on the wire.
        request.ServerWireJson = request.ToWire().ToJsonString();
        request.Courts.Clear(); request.CourtUrl = "https://mos-gorsud.ru/rs/meshchansky";
        Assert.Equal(request.CourtUrl, request.ToWire()["filter_court_url"]!.GetValue<string>());
    }

    [Fact]
    public void SavedSetPastTheLimitLeavesSelectionUnchanged()
    {
        // Starts one below the cap, so adding two saved items would go over it by one.
        var selection = new CourtSelection(Enumerable.Range(0, CourtSelection.MaxItems - 1).Select(i => Court("Суд " + i)));

        // The whole batch is refused rather than partly added, so the count stays as it was.
        Assert.Throws<ArgumentException>(() => selection.AddSaved([Court("Новый 1"), Court("Новый 2")]));

        Assert.Equal(CourtSelection.MaxItems - 1, selection.Items.Count);
    }

    /// <summary>
    /// Without the server, only some portal court paths over https pass local validation; a bare
    /// section path, plain http or another site gets a message with the given prefix, and the
    /// server flag accepts any website.
    /// </summary>
    [Theory]
    [InlineData("https://mos-gorsud.ru/rs/tverskoy", false, null)]
    [InlineData("https://mos-gorsud.ru/mgs", false, null)]
    [InlineData("https://mos-gorsud.ru/rs", false, "Для выбранных судов")]
    [InlineData("http://mos-gorsud.ru/rs/tverskoy", false, "Для выбранных судов")]
    [InlineData("https://vladimir.sudrf.ru", false, "Для выбранных судов")]
    [InlineData("https://vladimir.sudrf.ru", true, null)]
    public void OnlyMoscowCourtsAreCheckedOnThisComputer(string website, bool server, string? error)
    {
        var selection = new CourtSelection([Court("Суд", website: website)]);

        var message = selection.ValidationError(server);

        if (error is null) Assert.Null(message); else Assert.StartsWith(error, message);
    }

    [Fact]
    public void RegionalSelectionKeepsItsOtherFieldsWhenEdited()
    {
        // Regions are split on commas and semicolons with duplicates dropped, so "33, 34;33" gives
        // a title listing 33 and 34; the single exclusion code is kept.
        var created = CourtSelection.Regional("", "33, 34;33", ["RS", "RS"], false, "33RS0006", parentCode: "33os0000");
        Assert.Equal(("selection", "Регионы: 33, 34", "33RS0006"), (created.Kind, created.Title, Assert.Single(created.Exclude)));
        var node = JsonNode.Parse(created.Selection!.Value.GetRawText())!.AsObject();
        // Adds fields that the editor never writes, so the test can check that an edit keeps them.
        node["parent_name"] = "Владимирский областной суд"; node["custom"] = 1;
        created.Selection = JsonSerializer.SerializeToElement(node);
        created.Exclude.Add("LEGACY");

        // Editing with empty regions and kinds, but with the previous item, keeps its selection
        // object. The title switches to the parent court name, the custom field survives, and the
        // parent code reads back upper-cased.
        var edited = CourtSelection.Regional("", "", [], false, "33RS0006 legacy", created);

        Assert.Equal("Подчинённые суды: Владимирский областной суд", edited.Title);
        var kept = JsonNode.Parse(edited.Selection!.Value.GetRawText())!;
        Assert.Equal((1, "33OS0000"), (kept["custom"]!.GetValue<int>(), kept["parent_code"]!.GetValue<string>()));
        // The exclusion text is split on whitespace and upper-cased. A code already present in the
        // edited item is kept, even though the same code is refused on a new selection below.
        Assert.Equal(["33RS0006", "LEGACY"], edited.Exclude);
        // Each of these calls is refused: an exclusion not carried over from an edited item, no
        // regions and no parent, a one-digit region, a lower-case kind, and a parent code with a
        // separator.
        Assert.Throws<ArgumentException>(() => CourtSelection.Regional("", "33", [], false, "LEGACY"));
        Assert.Throws<ArgumentException>(() => CourtSelection.Regional("", "", [], false, "", null));
        Assert.Throws<ArgumentException>(() => CourtSelection.Regional("", "7", [], false, ""));
        Assert.Throws<ArgumentException>(() => CourtSelection.Regional("", "33", ["rs"], false, ""));
        Assert.Throws<ArgumentException>(() => CourtSelection.Regional("", "33", [], false, "", parentCode: "33-OS"));
    }
}
