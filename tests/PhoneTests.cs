using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.Quests;
using Il2CppScheduleOne.UI;
using Il2CppScheduleOne.UI.Relations;
using StandIn;
using UnityEngine;
using UnityEngine.UI;
using VelvoTo.Internal;
using Xunit;
using HomeScreen = Il2CppScheduleOne.UI.Phone.HomeScreen;
using Object = UnityEngine.Object;

namespace VelvoTo.Tests;

public class PhoneTests
{
    static Mod _mod;
    /// <summary>
    /// Created on first use and shared by every test in the class.
    /// </summary>
    static Mod PhoneMod => _mod ??= Game.NewMod("Phone Test Mod", "phone-test");

    /// <summary>The icon the home screen shows for this title, found by its label.</summary>
    static Transform IconOnHomeScreen(string title)
    {
        var grid = HomeScreen.Instance.transform.Find("AppIcons");
        // Searches the AppIcons grid by each icon's Label text; gives null when none matches and
        // throws if two do.
        return grid.Cast<Transform>().SingleOrDefault(t => t.Find("Label")?.GetComponent<Text>()?.text == title);
    }

    static Customer CustomerOf(string npcId) => NPCManager.NPCRegistry.Single(n => n.ID == npcId).GetComponent<Customer>();

    [Fact]
    public void PhoneAppIconOpensItsPageWhoseButtonsRunAndItClosesByExitOtherAppOrPhone()
    {
        var colour = new Color(0.2f, 0.6f, 0.3f);
        int taps = 0, builds = 0;
        var app = PhoneMod.PhoneApp("Phone Notes", colour, page =>
        {
            // builds counts how often the builder runs, so the page text shows which build is on
            // screen.
            builds++;
            page.Title("Notes");
            page.Text("Hello " + builds);
            page.Space();
            page.Button("Tap", () => taps++);
            // A row whose button throws, so the test can watch the fault being caught.
            page.Row("Something broken", "Break", () => throw new InvalidOperationException("phone-notes broke"));
        });
        Assert.Contains(app, Phone.Apps);
        Game.Load();
        // The icon is built after the save loads, so the test waits just over a second.
        Host.Wait(1.1f);
        Assert.True(app.Built);

        var icon = IconOnHomeScreen("Phone Notes");
        Assert.NotNull(icon);
        Assert.False(icon.Find("Notifications").gameObject.activeSelf);
        var image = icon.Find("Mask/Image").GetComponent<Image>().sprite.texture;
        // Pixel (64, 30) carries the app colour within 7%, (64, 64) is clearly redder, and the
        // corner is fully transparent.
        Assert.InRange(image.GetPixel(64, 30).g, colour.g * 0.93f, colour.g * 1.07f);
        Assert.True(image.GetPixel(64, 64).r > image.GetPixel(64, 30).r + 0.2f);
        Assert.Equal(0f, image.GetPixel(0, 0).a);
        Assert.Contains(icon.GetComponent<Button>(), HomeScreen.Instance.appIcons);

        Host.Phone.SetIsOpen(true);
        Host.Click(icon.GetComponent<Button>());
        Assert.True(app.IsOpen && Phone.IsOpen);
        var canvas = Host.Phone.transform.Find("Screens/AppsCanvas");
        // The page object is named after the app's title.
        var page = canvas.Find("VelvoToApp_Phone Notes_Page");
        Assert.True(page.gameObject.activeSelf);
        Assert.Equal(colour, page.Find("Header").GetComponent<Image>().color);
        var content = page.Find("View/Content");
        Assert.NotNull(page.Find("View").GetComponent<ScrollRect>());
        string Texts() => string.Join("|", content.GetComponentsInChildren<Text>().Select(t => t.text));
        // The texts come in build order: title, text, button label, then the row's text and its
        // button label; Space adds none.
        Assert.Equal("Notes|Hello 1|Tap|Something broken|Break", Texts());

        var buttons = content.GetComponentsInChildren<Button>();
        Host.Click(buttons[0]);
        Assert.Equal(1, taps);
        int faults = PhoneMod.Faults;
        // A throwing button is caught: the mod's Faults count rises by one and the exception's
        // message is logged.
        Host.Click(buttons[1]);
        Assert.Equal(faults + 1, PhoneMod.Faults);
        Assert.True(Game.Logged("phone-notes broke"));

        // Refresh runs the builder again, so after the next frame the page reads "Hello 2".
        app.Refresh();
        Host.Frame();
        Assert.Equal("Notes|Hello 2|Tap|Something broken|Break", Texts());

        // the exit key closes it, and the phone stays open on its home screen
        Host.Tap(KeyCode.Escape);
        Assert.False(app.IsOpen);
        Assert.True(Phone.IsOpen && HomeScreen.Instance.IsOpen);

        // opening another app closes it
        Host.Click(icon.GetComponent<Button>());
        Assert.True(app.IsOpen);
        // The framework's own app, owned by Core.SelfMod, is used as the other app.
        var own = Phone.Apps.First(a => a.Owner == Core.SelfMod);
        Host.Click(IconOnHomeScreen(own.Title).GetComponent<Button>());
        Assert.True(own.IsOpen);
        Assert.False(app.IsOpen);
        own.Close();

        // putting the phone away closes it
        Host.Click(icon.GetComponent<Button>());
        // The app is reopened first, so closing the phone has something to close.
        Host.Phone.SetIsOpen(false);
        Assert.False(app.IsOpen || Phone.IsOpen);

        // the next save builds the icon again
        Game.Load();
        // A fresh save rebuilds the home screen, and the app's icon must be built again.
        Host.Wait(1.1f);
        Assert.True(app.Built);
        Assert.NotNull(IconOnHomeScreen("Phone Notes"));
    }

    [Fact]
    public void NotificationsShowWithTheModsIconOrGoToItsLogAndTextsReachTheConversation()
    {
        Game.Load();
        try { NotifyAndText(); }
        // the next test finds a save with its notifications manager
        finally { Game.Load(); }
    }

    static void NotifyAndText()
    {
        Phone.Notify(PhoneMod, "Phone ping", "a notification text");
        var shown = NotificationsManager.Instance.Shown.Last();
        Assert.Equal(("Phone ping", "a notification text"), (shown.Title, shown.Subtitle));
        // The notification carries the mod's default app icon.
        Assert.Same(PhoneApps.DefaultIcon(PhoneMod), shown.Icon);

        // With the manager destroyed, the notification goes to the log as "title: text".
        Object.Destroy(NotificationsManager.Instance.gameObject);
        Phone.Notify(PhoneMod, "Phone quiet", "no manager here");
        Assert.True(Game.Logged("Phone quiet: no manager here"));

        // Phone.Text and the NPC's own Text add to the same conversation, in order.
        Assert.True(Phone.Text(Npcs.Get("anna_lee"), "phone text one"));
        Assert.True(Npcs.Get("anna_lee").Text("phone text two"));
        var history = NPCManager.NPCRegistry.Single(n => n.ID == "anna_lee").MSGConversation.messageHistory;
        Assert.Equal(new[] { "phone text one", "phone text two" }, history.TakeLast(2).Select(m => m.text));

        // A null NPC, empty text and an unknown id each return false.
        Assert.False(Phone.Text(null, "nobody sends this"));
        Assert.False(Npcs.Get("anna_lee").Text(""));
        Assert.False(Npcs.Get("phone-nobody").Text("to no one"));
    }

    [Fact]
    public void NpcsAreFoundFromTheRegistryOrTheSceneAndKeptCustomersStayVisible()
    {
        Game.Load();
        var ben = Npcs.Get("ben_carter");
        Assert.True(ben.Exists);
        Assert.Equal(("Ben Carter", "Ben", "Westville"), (ben.Name, ben.FirstName, ben.Region));
        Assert.Equal(new Vector3(10, 0, 10), ben.Position);
        Assert.True(ben.IsCustomer && ben.IsUnlocked);
        Assert.Equal(2.5f, ben.Relationship);
        Assert.False(Npcs.Get("cora_diaz").IsUnlocked);
        Assert.False(Npcs.Get("phone-nobody").Exists);

        Assert.Equal(new[] { "anna_lee", "ben_carter", "cora_diaz" }, Npcs.All.Select(n => n.Id).OrderBy(i => i));
        // Near sorts by distance from (9, 0, 10): Ben at (10, 0, 10) is 1 away, then Anna, within
        // radius 5; Cora falls outside.
        Assert.Equal(new[] { "ben_carter", "anna_lee" }, Npcs.Near(new Vector3(9, 0, 10), 5).Select(n => n.Id));

        // with the registry empty, the scene is searched
        var registered = NPCManager.NPCRegistry.ToList();
        // With the registry emptied, Npcs finds all three in the scene after about five seconds;
        // the list is restored in finally.
        NPCManager.NPCRegistry.Clear();
        try
        {
            Host.Wait(5.1f);
            Assert.Equal(3, Npcs.All.Count);
        }
        finally { NPCManager.NPCRegistry.AddRange(registered); }

        // null and "" are skipped, so only Anna is kept visible.
        Npcs.KeepCustomersVisible(PhoneMod, "anna_lee", null, "");
        Host.Wait(4.1f);
        var anna = CustomerOf("anna_lee");
        Assert.NotNull(anna.potentialCustomerPoI);
        int updates = anna.potentialCustomerPoI.Updates;
        var circle = Object.FindObjectsOfType<RelationCircle>(true).Single(c => c.AssignedNPC.ID == "anna_lee");
        int blackouts = circle.Blackouts;
        Assert.True(blackouts > 0);
        // A second wait shows that both her point of interest and her relation circle keep being
        // refreshed, not set just once.
        Host.Wait(4.1f);
        Assert.True(anna.potentialCustomerPoI.Updates > updates);
        Assert.True(circle.Blackouts > blackouts);
        // A customer who was not named gets no point of interest.
        Assert.Null(CustomerOf("cora_diaz").potentialCustomerPoI);
    }

    [Fact]
    public void CustomerOffersDealsAndCompletionsReachTheHandlersOnce()
    {
        Game.Load();
        var offers = new List<DealInfo>();
        var accepted = new List<DealInfo>();
        var done = new List<DealInfo>();
        Action<DealInfo> onOffer = offers.Add, onAccept = accepted.Add, onDone = done.Add;
        // The delegates are stored so that the same instances can be removed in finally; otherwise
        // these static events would keep filling the lists in later tests.
        Customers.OfferMade += onOffer;
        Customers.DealAccepted += onAccept;
        Customers.DealCompleted += onDone;
        try
        {
            Host.Wait(3f);
            var ben = CustomerOf("ben_carter");
            var products = new ProductList();
            products.entries.Add(new ProductList.Entry { ProductID = "phone-kush", Quantity = 3 });
            ben.Offer(new ContractInfo { Products = products, Payment = 120f });
            Host.Wait(3f);
            // Offers reach the handler after a wait, and Single shows this one was reported once.
            var offer = Assert.Single(offers);
            Assert.Equal("ben_carter", offer.Customer.Id);
            Assert.Equal(new[] { ("phone-kush", 3) }, offer.Products);
            Assert.Equal(120f, offer.Payment);

            ben.AcceptOffer();
            // Acceptance is reported right after AcceptOffer, once, with the offer's payment and
            // quantity.
            Assert.Equal(("ben_carter", 120f, 3), (Assert.Single(accepted).Customer.Id, accepted[0].Payment, accepted[0].Products[0].Quantity));
            ben.CompleteDeal();
            // Completion is also reported at once and keeps the product's item id.
            Assert.Equal(("ben_carter", 120f), (Assert.Single(done).Customer.Id, done[0].Payment));
            Assert.Equal("phone-kush", done[0].Products[0].ItemId);

            Host.Wait(1.1f);
            ben.Offer(new ContractInfo { Products = products, Payment = 80f });
            Host.Wait(2f);
            // A later offer from the same customer is reported again as a new offer.
            Assert.Equal(2, offers.Count);
            Assert.Equal(80f, offers[1].Payment);

            // Cora is still locked, so only Anna and Ben are listed.
            Assert.Equal(new[] { "anna_lee", "ben_carter" }, Customers.Unlocked.Select(n => n.Id).OrderBy(i => i));
        }
        finally
        {
            Customers.OfferMade -= onOffer;
            Customers.DealAccepted -= onAccept;
            Customers.DealCompleted -= onDone;
        }
    }
}
