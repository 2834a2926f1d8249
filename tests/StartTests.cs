/*
 * Covers booting and the menu scenes: the room, the chapter maps and the coin shop. It also covers
 * the cat's hints, music and the texts looked up in the text table. Input is simulated with
 * Game.Click, Game.Mouse, Program.Press and Program.Drag, and Game.Scene names the active scene.
 * The shop refuses a purchase unless UnityPurchasing.PayNextPurchase was called before it.
 */
using UnityEngine;
using UnityEngine.Purchasing;
using UnityEngine.UI;
using Xunit;
using Object = UnityEngine.Object;

public class StartTests
{
    [Fact]
    public void BootMakesANewSaveAndOpensTheRoom()
    {
        var game = Game.Start();

        Assert.Equal("RoomScene", Game.Scene);
        // The implicit bool conversion confirms that the controller object exists.
        Assert.True(game);
        Assert.Equal(0, game.CompleteCount);
        Assert.True(game.IsSound);
        Assert.True(game.Purchase.IsReady);
        Assert.True(game.RewardAds.IsReady);
        Assert.True(Social.localUser.authenticated);
    }

    [Fact]
    public void CatSmilesWhenPressedChatsWhenReleasedAndTheChatHides()
    {
        Game.Start();
        var cat = Object.FindObjectOfType<CatController>();
        var smile = cat.GetComponent<Animator>();
        Assert.Equal(cat.firstShowText, Game.Text("CatText"));

        // Pressing on the cat at (0,-2) makes it smile. Moving to (3,0) while still pressed clears
        // the smile. Releasing over the cat shows the next line.
        Game.Mouse(0, -2, true);
        Assert.True(smile.GetBool("IsSmile"));
        Game.Mouse(0, -2, false);
        Assert.Equal(cat.navigateShowText, Game.Text("CatText"));

        Game.Mouse(0, -2, true);
        Game.Mouse(3, 0, true);
        Assert.False(smile.GetBool("IsSmile"));
        Game.Mouse(3, 0, false);

        Program.Press("CatChat");
        // After the chat is pressed, the text object is gone, so Find returns null.
        Assert.Null(Game.Find<Text>("CatText"));
    }

    [Fact]
    public void CatHintsFollowTheProgressAndAreRemembered()
    {
        var save = Game.NewSave();
        var game = Game.Start(save);
        var cat = Object.FindObjectOfType<CatController>();
        // Simulates a tap on the cat and returns the line it shows next.
        string Say()
        {
            cat.OnColliderUp();
            return Game.Text("CatText");
        }

        Assert.Equal(cat.firstShowText, Game.Text("CatText"));
        Assert.Equal(cat.navigateShowText, Say());
        game.SaveProgress("Level1", 3, 700);
        // Once Level1 is won the cat points to the shop, and after a purchase it says the first
        // after-buy line and then goes back to navigation.
        Assert.Equal(cat.shopShowText, Say());
        game.BuyItem("sofa", 1);
        Assert.Equal(cat.afterShopBuyText[0], Say());
        Assert.Equal(cat.navigateShowText, Say());
        game.SaveProgress("Level2", 3, 900);
        Assert.Equal(cat.hintBuyHardText[0], Say());
        game.BuyHard(10);
        // This line is expected exactly as written because it has no entry in the text table.
        Assert.Equal("Новых 10 монеток. Блеск!", Say());
        Assert.Equal(cat.hintPlayText[0], Say());
        // BuyFreeTurn returns false once the coins run out, so this loop spends every coin.
        while (game.BuyFreeTurn())
        {
        }
        Assert.Equal(cat.hintMoreHardText[0], Say());

        // Restarting from the same save shows the last hint again, so the hint state is stored in
        // the save.
        Game.Start(save);
        Assert.Equal(cat.hintMoreHardText[0], Game.Text("CatText"));
    }

    [Fact]
    public void RoomMapAndChestLeadToTheChapterAndTheShop()
    {
        Game.Start();
        // Each scene selects its own music clip: music0 for the room, music1 for Chapter1 and
        // music2 for Chapter2.
        Assert.Equal("music0", MusicController.Instance.GetComponent<AudioSource>().clip.name);

        Game.Click("Map");
        Assert.Equal("Chapter1", Game.Scene);
        Game.Escape();
        Assert.Equal("RoomScene", Game.Scene);
        Game.Click("Chest");
        Assert.Equal("IAPScene", Game.Scene);
    }

    [Fact]
    public void ChapterMapMovesToTheNextLevelScrollsAndOpensIt()
    {
        var game = Game.Start();
        game.SaveProgress("Level1", 3, 700);
        Game.Click("Map");

        // After Level1 is won the map opens at y 4.4. The third argument is xUnit's number of
        // decimal places.
        Assert.Equal(4.4f, Camera.main.transform.position.y, 3);
        Assert.Equal("three stars", Game.Find<SpriteRenderer>("Level1").sprite.name);
        Assert.Equal("open", Game.Find<SpriteRenderer>("Level2").sprite.name);
        Assert.Contains("achievement_sky_map", Game.Achievements());
        Assert.Equal("music1", MusicController.Instance.GetComponent<AudioSource>().clip.name);

        // Dragging down by one unit moves the camera up by one, from 4.4 to 5.4.
        Program.Drag(0, 5, 0, 4);
        Program.Run(1);
        Assert.Equal(5.4f, Camera.main.transform.position.y, 3);
        Assert.Equal(4.54f, Game.Position("Island2").y, 3);

        Game.Click("Level2");
        Assert.Equal("Level2", Game.Scene);
    }

    [Fact]
    public void ChapterMapRefusesALockedLevelAndLeadsToItsChapterIconAndHome()
    {
        Game.Start();
        Game.Click("Map");
        Assert.Equal("locked", Game.Find<SpriteRenderer>("Level2").sprite.name);

        // A locked level ignores the click, so the scene stays Chapter1.
        Game.Click("Level2");
        Assert.Equal("Chapter1", Game.Scene);
        Game.Click("Chapter2");
        Assert.Equal("Chapter2", Game.Scene);
        Assert.Equal("music2", MusicController.Instance.GetComponent<AudioSource>().clip.name);
        Game.Click("House");
        Assert.Equal("RoomScene", Game.Scene);
    }

    [Fact]
    public void ShopShowsAnItemThenItsPurchaseIsRefusedAsUnpaid()
    {
        var game = Game.Start();
        Game.Click("Chest");
        Assert.Equal("0", Game.Text("Coins"));

        // The first click on an item only describes it, and the second click tries to buy it.
        // Without PayNextPurchase the purchase fails and the coin count stays at 0.
        Game.Click(IAPPurchaser.MinPurchase);
        Assert.Equal("Горстка монет: 10 шт. Нажми ещё раз, чтобы купить.", Game.Text("SheepText"));
        Game.Click(IAPPurchaser.MinPurchase);
        Assert.Equal("Покупка не удалась.", Game.Text("SheepText"));
        Assert.Equal(0, game.TotalHard);

        Game.Escape();
        Assert.Equal("RoomScene", Game.Scene);
    }

    [Fact]
    public void ShopAddsTheCoinsOfAPaidPurchaseAndTheSheepLeads()
    {
        var game = Game.Start();
        Game.Click("Chest");
        Program.Press("SheepChat");

        // Only the next purchase is paid. Two clicks are needed on coin_base, one to describe it
        // and one to buy it, and they add 50 coins.
        UnityPurchasing.PayNextPurchase();
        Game.Click("coin_base");
        Game.Click("coin_base");
        Assert.Equal(50, game.TotalHard);
        Assert.Equal("50", Game.Text("Coins"));
        Assert.Equal("Покупка прошла! Монетки твои.", Game.Text("SheepText"));
        Assert.Contains("achievement_coin_purchase", Game.Achievements());

        // The sheep and the flower button both lead back to the room. The flower needs an extra
        // Program.Run before the scene changes.
        Game.Click("ShopSheep");
        Assert.Equal("RoomScene", Game.Scene);
        Game.Click("Chest");
        Program.Press("FlowerButton");
        Program.Run(1);
        Assert.Equal("RoomScene", Game.Scene);
    }

    [Fact]
    public void MusicIsSilentWhileTheSoundIsOff()
    {
        var game = Game.Start();
        var music = MusicController.Instance.GetComponent<AudioSource>();
        Assert.True(music.isPlaying);
        Assert.False(music.mute);

        // The mute state changes only after a frame has run, so each switch is followed by
        // Program.Run(FrameTime).
        game.SwitchSound();
        Program.Run(Program.FrameTime);
        Assert.True(music.mute);
        game.SwitchSound();
        Program.Run(Program.FrameTime);
        Assert.False(music.mute);
    }

    [Fact]
    public void TextsComeFromTheTableAndACatLineMissingThereIsShownAsWritten()
    {
        Game.Start();
        Assert.Equal("Доброе утро! Нажми на карту, чтобы играть!", Game.Text("CatText"));

        Game.Click("Chest");

        Assert.Equal("Добро пожаловать в лавку! Выбери монетки.", Game.Text("SheepText"));
    }
}
