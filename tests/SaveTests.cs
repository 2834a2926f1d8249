/*
 * Checks what GameController stores and how boosters are paid for. Game.NewSave returns a save
 * that can be handed to Game.Start more than once, so a second Start reloads what the first
 * session wrote.
 */
using Xunit;
using Bonus = GameController.BonusType;

public class SaveTests
{
    [Fact]
    public void SaveIsKeptAcrossARestart()
    {
        var save = Game.NewSave();
        var game = Game.Start(save);
        game.BuyHard(5);
        Assert.True(game.BuyBooster(Bonus.Hammer));
        Assert.True(game.UseBooster(Bonus.Hammer));
        Assert.True(game.BuyFreeTurn());
        game.SaveProgress("Level1", 2, 450);
        Assert.True(game.BuyItem("sofa", 2));
        game.SwitchSound();

        // Buying 5 coins and then a hammer and a free turn leaves 3 coins, while CompleteHard
        // still counts all 5 bought. Buying the sofa for 2 stars out of the 2 earned leaves
        // TotalStar at 0 and CompleteStar at 2. The hammer was used, so none is left.
        game = Game.Start(save);
        Assert.Equal(3, game.TotalHard);
        Assert.Equal(5, game.CompleteHard);
        Assert.Equal(0, game.GetBooster(Bonus.Hammer));
        Assert.False(game.UseBooster(Bonus.Hammer));
        Assert.True(game.HasItem("sofa"));
        Assert.Equal(0, game.TotalStar);
        Assert.Equal(2, game.CompleteStar);
        Assert.False(game.IsSound);
        Assert.Equal(2, game.LoadStar("Level1"));
        Assert.Equal(450, game.LoadScore("Level1"));
        Assert.Equal(1, game.CompleteCount);
    }

    [Fact]
    public void LevelStateIsLockedOpenOrThreeStarsAndOnlyMoreStarsAreSaved()
    {
        var game = Game.Start();
        game.SaveProgress("Level2", 3, 900);
        // The later, lower result of 1 star and 100 points is ignored, so the level keeps 900
        // points and 3 stars.
        game.SaveProgress("Level2", 1, 100);

        // From these states, the untried first level and the third level are open (1), Level2 with
        // three stars is 2, and the fourth level is still locked (0).
        Assert.Equal(1, game.GetState(0));
        Assert.Equal(2, game.GetState(1));
        Assert.Equal(1, game.GetState(2));
        Assert.Equal(0, game.GetState(3));
        Assert.Equal(900, game.LoadScore("Level2"));
        Assert.Equal(3, game.TotalStar);
    }

    [Fact]
    public void BoostersAreBoughtWithCoinsUsedOnceADayOrWonByAnAd()
    {
        var game = Game.Start();
        // With no coins, nothing can be bought or used.
        Assert.Equal("Бустеров этого вида нет", game.GetNextTime(Bonus.Chest));
        Assert.False(game.BuyBooster(Bonus.Chest));
        Assert.False(game.UseBooster(Bonus.Chest));

        game.BuyHard(1);
        // One coin pays for one chest. After it is used, the next one is timed 24 hours away.
        Assert.True(game.BuyBooster(Bonus.Chest));
        Assert.Equal(1, game.GetBooster(Bonus.Chest));
        Assert.Equal("Бустер готов", game.GetNextTime(Bonus.Chest));
        Assert.True(game.UseBooster(Bonus.Chest));
        Assert.Equal(0, game.GetBooster(Bonus.Chest));
        Assert.Equal("Использовано бустеров: 1. Следующий через 24 ч.", game.GetNextTime(Bonus.Chest));

        // An ad grants a booster without coins and only for the kind it was asked for. The coin
        // has already been spent, so a free turn is refused.
        Assert.True(game.AdsBooster(Bonus.Resort));
        Assert.Equal(1, game.GetBooster(Bonus.Resort));
        Assert.Equal(0, game.GetBooster(Bonus.Hammer));
        Assert.True(game.UseBooster(Bonus.Resort));
        Assert.Equal(0, game.GetBooster(Bonus.Resort));
        Assert.False(game.BuyFreeTurn());
    }
}
