// Stand-in for the game's travel code (global namespace): dark-fog space units, relay carriers
// with their logistics orders, and solar sails. Plain one-step behaviour, holding the literals and
// field reads that the plug-in's travel transpilers rewrite.
using System;
using System.Collections.Generic;

public class EnemyUnitComponent
{
    public float speed;
    public double distance;

    /// <summary>One step of a space unit's flight: it accelerates toward its prototype's top speed.</summary>
    public void RunBehavior_Engage_Space(PrefabDesc pdesc, float dt)
    {
        speed = Math.Min(speed + pdesc.unitMaxMovementAcceleration * dt, pdesc.unitMaxMovementSpeed);
        distance += speed * dt;
    }
}

/// <summary>A relay's source of matter and energy.</summary>
public class DFRelayStock
{
    public int matter, energy, matterRequest;
}

public class DFRelayComponent
{
    public float carrierSpeed;
    public bool carrierRealized;
    public int carrierMatter, carrierEnergy, orderMatter, orderEnergy, carriersDispatched;

    /// <summary>The carrier accelerates up to its cruise limit of 1800.</summary>
    public void CarrierSailLogic(float dt) => carrierSpeed = Math.Min(carrierSpeed + 600f * dt, 1800f);

    /// <summary>An unseen carrier cruises at its limit at once.</summary>
    public void CarrierSailLogicVirtual(float dt) => carrierSpeed = 1800f;

    public void SetCarrierRealized()
    {
        carrierRealized = true;
        if (carrierSpeed > 1800f) carrierSpeed = 1800f;
    }

    /// <summary>
    /// A carrier is dispatched only for an order of at least one full load, and only while the source
    /// holds a full load of each; it loads what the order needs, up to a full load, and the source
    /// is debited the same amounts.
    /// </summary>
    public void LogicTickLogisticsOrders(DFRelayStock source)
    {
        if (orderMatter < 6000 && orderEnergy < 5000000) return;
        if (source.matter >= 6000 && source.energy >= 5000000)
        {
            carrierMatter = Math.Min(orderMatter, 6000);
            carrierEnergy = Math.Min(orderEnergy, 5000000);
            source.matter -= Math.Min(orderMatter, 6000);
            source.energy -= Math.Min(orderEnergy, 5000000);
            orderMatter -= carrierMatter;
            orderEnergy -= carrierEnergy;
            carriersDispatched++;
        }
        // A source below one load asks its hive for the rest.
        if (source.matter < 6000) source.matterRequest = 6000 - source.matter;
    }
}

public class DysonSwarm
{
    /// <summary>The game tick at which each sail expires.</summary>
    public readonly List<long> sailExpiry = new List<long>();
    public void AddSolarSail(long gameTick) => sailExpiry.Add(gameTick + (long)(GameMain.history.solarSailLife * 60));
}

public class DysonSphereLayer { }
public class PlayerMove_Sail { }
public class UIDESphereInfo { }
public class UIDESwarmOrbitInfo { }
public class UITechTree { }
public class UIStatisticDysonSphereGraph { }
