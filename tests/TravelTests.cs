/*
 * Checks that travel settings reach the running game and that the travel transpilers check the IL
 * they rewrite. For each preset and config, Host.RunTravel reports unit speed, carrier limit, sail
 * life and the cargo loaded and debited. The transpiler test builds instruction lists with chosen
 * literal counts and expects an exception whenever the count is off.
 */
using System;
using System.Linq;
using System.Reflection.Emit;
using BetterSolarSystem;
using HarmonyLib;
using Xunit;

public class TravelTests
{
    [Theory]
    [InlineData("Recommended", "", 3000f, 3600f, 12000, 10000000, 360f)]
    [InlineData("GalaxyOnly", "", 1500f, 1800f, 6000, 5000000, 90f)]
    [InlineData("Custom", "[Balance - Travel / 航行]\nCarrier cargo multiplier / 补给容量倍率 = 3\nFleet speed multiplier / 舰队速度倍率 = 1.5\n", 2250f, 3600f, 18000, 15000000, 360f)]
    [InlineData("Custom", "[Balance - Modules / 平衡模块]\nDark Fog / 黑雾航行 = false\n", 1500f, 1800f, 6000, 5000000, 360f)]
    [InlineData("Custom", "[Balance - Modules / 平衡模块]\nSolar sails / 太阳帆寿命 = false\n", 3000f, 3600f, 12000, 10000000, 90f)]
    public void FleetCarrierCargoAndSailFollowTheTravelSettings(string preset, string settings, float unitSpeed, float carrierLimit, int matter, int energy, float sailLife)
    {
        using var game = new Loaded(Loaded.Preset(preset, settings));
        var travel = Host.RunTravel();
        Assert.Equal((unitSpeed, carrierLimit, sailLife), (travel.unitSpeed, travel.carrierLimit, travel.sailLife));
        // Loaded and debited must be equal, so the cargo multiplier applies to both sides.
        Assert.Equal((matter, matter, energy, energy), (travel.matterLoaded, travel.matterDebited, travel.energyLoaded, travel.energyDebited));
    }

    static CodeInstruction[] Literals(int matter, int energy)
        => Enumerable.Repeat(new CodeInstruction(OpCodes.Ldc_I4, 6000), matter).Concat(Enumerable.Repeat(new CodeInstruction(OpCodes.Ldc_I4, 5000000), energy)).Select(c => c.Clone()).ToArray();

    [Fact]
    public void TranspilersRefuseAChangedLiteralCount()
    {
        // Each of the six 6000 literals and four 5000000 literals becomes a call, which makes ten.
        Assert.Equal(10, RuntimeBalance.CarrierCargo(Literals(6, 4)).Count(c => c.opcode == OpCodes.Call));
        // ToList enumerates the whole result, so a check made while iterating still throws inside
        // Assert.Throws.
        Assert.Throws<InvalidOperationException>(() => RuntimeBalance.CarrierCargo(Literals(5, 4)).ToList());
        Assert.Throws<InvalidOperationException>(() => RuntimeBalance.CarrierCargo(Literals(6, 5)).ToList());
        // A single 1700 float literal is not the expected pattern, so CarrierSpeed throws.
        Assert.Throws<InvalidOperationException>(() => RuntimeBalance.CarrierSpeed(new[] { new CodeInstruction(OpCodes.Ldc_R4, 1700f) }).ToList());
    }
}
