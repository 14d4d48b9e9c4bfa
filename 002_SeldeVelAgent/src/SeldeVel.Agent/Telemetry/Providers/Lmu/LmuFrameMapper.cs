/*
 * Turns one LMU page object, which holds scoring and telemetry arrays, into a TelemetryFrame for
 * the agent. Map first picks the player's slot and uses it to find that car's telemetry and
 * scoring records. From those it fills the common frame fields, builds the LMU-specific slice,
 * copies per-wheel data and adds a rival list. The three boolean-like inputs decide how much extra
 * data goes into the slice. All members are static and hold no state between calls; timestamps
 * come from the UTC clock at the moment of mapping.
 */
using System;
using System.Collections.Generic;
using SeldeVel.Shared.Simulators;
using SeldeVel.Shared.Telemetry;

namespace SeldeVel.Agent.Telemetry.Providers.Lmu;

internal static class LmuFrameMapper
{
    /// <summary>
    /// Dividing LocalAccel by this turns m/s² into g; for example, a lateral 19.62 m/s² becomes 2.0
    /// g.
    /// </summary>
    private const float Gravity = 9.81f;

    /// <summary>
    /// The page and the vehicle records are passed by readonly reference with in. The garage
    /// snapshot is stored in the slice exactly as given. telemetryAdvanced and scoringAdvanced only
    /// affect what BuildSlice adds.
    /// </summary>
    public static TelemetryFrame Map(
        in LmuObjectOut page,
        LmuGarageSnapshot? garage,
        bool telemetryAdvanced,
        bool scoringAdvanced)
    {
        LmuScoringInfo info = page.Scoring.ScoringInfo;
        // The slot is resolved before anything else, because both the telemetry lookup and the
        // scoring lookup depend on it.
        int playerSlot = PlayerSlot(in page);
        LmuVehicleTelemetry player = SlotTelemetry(in page, playerSlot);
        // When the slot has no telemetry, player is a default struct. Its Id is then the default
        // value, so a scoring row carrying that same Id can match.
        LmuVehicleScoring score = PlayerScore(in page, player.Id, playerSlot);

        float speedKmh = SpeedKmh(in player.LocalVel);

        LmuLiveSlice lmu = BuildSlice(in page, in player, in score, garage,
            telemetryAdvanced, scoringAdvanced, playerSlot);

        // These start at 0 and keep that value unless CurrentSectors has data. Sector 3 is never
        // written there, so Sector3TimeMs stays 0.
        int sectorMs1 = 0, sectorMs2 = 0, sectorMs3 = 0;
        CurrentSectors(in score, ref sectorMs1, ref sectorMs2, ref sectorMs3);

        // LapCount and CompletedLaps both take TotalLaps. PlayerCarID falls back to the slot index
        // when the scoring Id is 0. IsInPit is set by the scoring flag or by a negative
        // CurrentSector. IsValidLap needs both no invalidation and CountLapFlag equal to 2.
        // IsSafetyCar is true for GamePhase 6, for YellowFlagState in 1..7, or when the car itself
        // is under yellow. Accel X, Y and Z map to lateral, vertical and frontal g.
        var frame = new TelemetryFrame
        {
            SimulatorId = SimulatorId.LeMansUltimate,
            SpeedKmh = speedKmh,
            Rpm = (float)player.EngineRpm,
            MaxRpm = (float)player.EngineMaxRpm,
            Gear = player.Gear,
            FuelLiters = (float)player.Fuel,
            MaxFuelLiters = (float)player.FuelCapacity,
            Throttle = (float)player.UnfilteredThrottle,
            Brake = (float)player.UnfilteredBrake,
            Clutch = (float)player.UnfilteredClutch,
            SteeringAngle = (float)player.UnfilteredSteering,

            AccGLateral = (float)(player.LocalAccel.X / Gravity),
            AccGVertical = (float)(player.LocalAccel.Y / Gravity),
            AccGFrontal = (float)(player.LocalAccel.Z / Gravity),

            LocalVelocityX = (float)player.LocalVel.X,
            LocalVelocityY = (float)player.LocalVel.Y,
            LocalVelocityZ = (float)player.LocalVel.Z,
            LocalAngularVelX = (float)player.LocalRot.X,
            LocalAngularVelY = (float)player.LocalRot.Y,
            LocalAngularVelZ = (float)player.LocalRot.Z,
            CarWorldX = (float)player.Pos.X,
            CarWorldY = (float)player.Pos.Y,
            CarWorldZ = (float)player.Pos.Z,

            TurboBoost = (float)player.TurboBoostPressure,
            BrakeBias = (float)player.RearBrakeBias,

            AirTemp = (float)info.AmbientTemp,
            RoadTemp = (float)info.TrackTemp,
            RainDensity = (float)info.Raining,
            TrackName = Text(info.TrackName),
            CarModel = FirstText(player.VehicleModel, score.VehicleName),
            VehicleEntry = FirstText(score.VehicleName, player.VehicleName),
            CarId = Text(score.VehFilename),
            PlayerCarID = score.Id != 0 ? score.Id : playerSlot,
            PlayerName = Text(info.PlayerName),
            LapCount = score.TotalLaps,
            CompletedLaps = score.TotalLaps,
            CurrentLapTimeMs = LapTimeMs(in player, in score),
            DistanceTraveled = (float)score.LapDist,
            DistanceIsLapSpline = true,
            LastLapTimeMs = SecondsToMs(score.LastLapTime),
            BestLapTimeMs = SecondsToMs(score.BestLapTime),
            Sector1TimeMs = sectorMs1,
            Sector2TimeMs = sectorMs2,
            Sector3TimeMs = sectorMs3,
            SectorCount = 3,
            CurrentSectorIndex = SectorIndex(score.Sector),
            Position = score.Place,
            NumberOfCars = info.NumVehicles,
            NumberOfLaps = info.MaxLaps,
            SessionTimeLeft = info.SessionTimeRemaining,
            SessionType = MapSession(info.Session),
            IsInPit = score.InPits || PitLane(player.CurrentSector),
            IsValidLap = !player.LapInvalidated && score.CountLapFlag == 2,
            IsSafetyCar = info.GamePhase == 6 || (info.YellowFlagState >= 1 && info.YellowFlagState <= 7) || score.UnderYellow,
            IsPaused = info.GamePhase == 9,
            PitLimiterOn = player.SpeedLimiter != 0,

            AbsActive = player.AbsActive,
            TcActive = player.TcActive,
            Abs = player.Abs,
            Tc = player.Tc,

            Drs = score.DrsState ? 1f : 0f,
            DrsEnabled = score.DrsState,

            KersCharge = 0f,
            Lmu = lmu,
            Timestamp = DateTime.UtcNow,
        };

        // Wheels and rivals are filled after the initialiser because ApplyWheels writes into
        // arrays the frame already holds.
        ApplyWheels(frame, in player);
        frame.Rivals = BuildRivals(in page);
        return frame;
    }

    /// <summary>
    /// Writes at most four wheels, at indices 0..3 of each per-wheel frame array. A null Wheels
    /// array leaves the frame's defaults, including TyreCompound, untouched. The centre temperature
    /// (index 1) feeds both TyreTemps and TyreTempMiddle. A missing temperature entry converts to
    /// 0.
    /// </summary>
    private static void ApplyWheels(TelemetryFrame frame, in LmuVehicleTelemetry telem)
    {
        LmuWheel[]? wheels = telem.Wheels;
        if (wheels == null)
            return;

        int count = Math.Min(4, wheels.Length);
        for (int i = 0; i < count; i++)
        {
            LmuWheel wh = wheels[i];
            float tMid = KelvinToC(wh.Temperature, 1);
            frame.TyreTemps[i] = tMid;
            frame.TyreTempInner[i] = KelvinToC(wh.Temperature, 0);
            frame.TyreTempMiddle[i] = tMid;
            frame.TyreTempOuter[i] = KelvinToC(wh.Temperature, 2);
            frame.TyrePressures[i] = LmuPressure.FromKpa(wh.Pressure);
            frame.TyreWear[i] = (float)wh.Wear;
            frame.BrakeTemp[i] = (float)wh.BrakeTemp;
            frame.SuspensionTravel[i] = (float)wh.SuspensionDeflection;
        }

        // Only the first wheel decides the compound label for the whole car.
        if (wheels.Length > 0)
            frame.TyreCompound = CompoundName(wheels[0].CompoundType);
    }

    /// <summary>
    /// Any byte other than 0..3 gives an empty string rather than a label.
    /// </summary>
    private static string CompoundName(byte type) => type switch
    {
        0 => "soft",
        1 => "medium",
        2 => "hard",
        3 => "wet",
        _ => string.Empty,
    };

    /// <summary>
    /// Player is set only when telemetryAdvanced is true. Field is set when either flag is true,
    /// and ScoringRows only when scoringAdvanced is true. With both flags false, the slice carries
    /// just the scalar player values and the garage.
    /// </summary>
    private static LmuLiveSlice BuildSlice(
        in LmuObjectOut page,
        in LmuVehicleTelemetry telem,
        in LmuVehicleScoring score,
        LmuGarageSnapshot? garage,
        bool telemetryAdvanced,
        bool scoringAdvanced,
        int playerSlot)
    {
        var slice = new LmuLiveSlice
        {
            TelemetryAdvanced = telemetryAdvanced,
            ScoringAdvanced = scoringAdvanced,
            VirtualEnergy = telem.VirtualEnergy,
            StateOfCharge = telem.StateOfCharge,
            BatteryChargeFraction = (float)telem.BatteryChargeFraction,
            VisualSteeringWheelRange = telem.VisualSteeringWheelRange,
            LapInvalidated = telem.LapInvalidated,
            CountLapFlag = score.CountLapFlag,
            VehFilename = Text(score.VehFilename),
            Player = telemetryAdvanced ? PlayerSample(in telem) : null,
            Garage = garage,
        };

        if (telemetryAdvanced || scoringAdvanced)
            slice.Field = BuildField(in page, playerSlot);

        if (scoringAdvanced)
            slice.ScoringRows = BuildScoring(in page);

        return slice;
    }

    /// <summary>
    /// Copies the player's raw telemetry into a flat sample. The four wheels go in through
    /// SetWheel, and the eight dent values through At, which returns 0 past the end of the array.
    /// </summary>
    private static LmuPlayerSample PlayerSample(in LmuVehicleTelemetry t)
    {
        var s = new LmuPlayerSample
        {
            SpeedKmh = SpeedKmh(in t.LocalVel),
            Rpm = (float)t.EngineRpm,
            Gear = t.Gear,
            Throttle = (float)t.UnfilteredThrottle,
            Brake = (float)t.UnfilteredBrake,
            Clutch = (float)t.UnfilteredClutch,
            Steering = (float)t.UnfilteredSteering,
            FuelLiters = (float)t.Fuel,
            VirtualEnergy = t.VirtualEnergy,
            StateOfCharge = t.StateOfCharge,
            BatteryChargeFraction = (float)t.BatteryChargeFraction,
            RegenKw = t.Regen,
            WaterTempC = (float)t.EngineWaterTemp,
            OilTempC = (float)t.EngineOilTemp,
            EngineTorque = (float)t.EngineTorque,
            ClutchRpm = (float)t.ClutchRpm,
            TurboBoost = (float)t.TurboBoostPressure,
            RearBrakeBias = (float)t.RearBrakeBias,
            FrontRideHeight = (float)t.FrontRideHeight,
            RearRideHeight = (float)t.RearRideHeight,
            Drag = (float)t.Drag,
            FrontDownforce = (float)t.FrontDownforce,
            RearDownforce = (float)t.RearDownforce,
            DeltaBest = (float)t.DeltaBest,
            ElectricMotorState = t.ElectricBoostMotorState,
            ElectricTorque = (float)t.ElectricBoostMotorTorque,
            ElectricRpm = (float)t.ElectricBoostMotorRpm,
            ElectricMotorTempC = (float)t.ElectricBoostMotorTemperature,
            ElectricWaterTempC = (float)t.ElectricBoostWaterTemperature,
            Tc = t.Tc,
            TcMax = t.TcMax,
            TcSlip = t.TcSlip,
            TcSlipMax = t.TcSlipMax,
            TcCut = t.TcCut,
            TcCutMax = t.TcCutMax,
            Abs = t.Abs,
            AbsMax = t.AbsMax,
            MotorMap = t.MotorMap,
            MotorMapMax = t.MotorMapMax,
            Migration = t.Migration,
            MigrationMax = t.MigrationMax,
            FrontAntiSway = t.FrontAntiSway,
            FrontAntiSwayMax = t.FrontAntiSwayMax,
            RearAntiSway = t.RearAntiSway,
            RearAntiSwayMax = t.RearAntiSwayMax,
            LiftAndCoast = t.LiftAndCoastProgress,
            TrackLimitsSteps = t.TrackLimitsSteps,
            Wiper = t.WiperState,
            LapInvalidated = t.LapInvalidated,
        };

        // Each call checks its own index against the array length, so a shorter array fills only
        // the wheels that exist.
        LmuWheel[]? wheels = t.Wheels;
        if (wheels != null)
        {
            SetWheel(s, 0, wheels);
            SetWheel(s, 1, wheels);
            SetWheel(s, 2, wheels);
            SetWheel(s, 3, wheels);
        }

        // A null dent array leaves all eight Dent fields at their defaults. A short array zeroes
        // only the missing ones.
        byte[]? dents = t.DentSeverity;
        if (dents != null)
        {
            s.Dent0 = At(dents, 0);
            s.Dent1 = At(dents, 1);
            s.Dent2 = At(dents, 2);
            s.Dent3 = At(dents, 3);
            s.Dent4 = At(dents, 4);
            s.Dent5 = At(dents, 5);
            s.Dent6 = At(dents, 6);
            s.Dent7 = At(dents, 7);
        }

        return s;
    }

    /// <summary>
    /// Returns with no change when i is past the end of the array. The default branch serves index
    /// 3, since PlayerSample only passes 0..3. The carcass reading uses the single-value KelvinToC,
    /// so a reading of 1 K or below becomes 0.
    /// </summary>
    private static void SetWheel(LmuPlayerSample s, int i, LmuWheel[] wheels)
    {
        if (i >= wheels.Length)
            return;

        LmuWheel w = wheels[i];
        float left = KelvinToC(w.Temperature, 0);
        float center = KelvinToC(w.Temperature, 1);
        float right = KelvinToC(w.Temperature, 2);
        float carcass = KelvinToC(w.TireCarcassTemperature);

        switch (i)
        {
            case 0:
                s.TyreLeftC0 = left;
                s.TyreCenterC0 = center;
                s.TyreRightC0 = right;
                s.CarcassC0 = carcass;
                s.OptimalC0 = w.OptimalTemp;
                s.Pressure0 = LmuPressure.FromKpa(w.Pressure);
                s.Wear0 = (float)w.Wear;
                s.BrakeTemp0 = (float)w.BrakeTemp;
                s.Compound0 = w.CompoundType;
                s.LateralForce0 = (float)w.LateralForce;
                break;
            case 1:
                s.TyreLeftC1 = left;
                s.TyreCenterC1 = center;
                s.TyreRightC1 = right;
                s.CarcassC1 = carcass;
                s.OptimalC1 = w.OptimalTemp;
                s.Pressure1 = LmuPressure.FromKpa(w.Pressure);
                s.Wear1 = (float)w.Wear;
                s.BrakeTemp1 = (float)w.BrakeTemp;
                s.Compound1 = w.CompoundType;
                s.LateralForce1 = (float)w.LateralForce;
                break;
            case 2:
                s.TyreLeftC2 = left;
                s.TyreCenterC2 = center;
                s.TyreRightC2 = right;
                s.CarcassC2 = carcass;
                s.OptimalC2 = w.OptimalTemp;
                s.Pressure2 = LmuPressure.FromKpa(w.Pressure);
                s.Wear2 = (float)w.Wear;
                s.BrakeTemp2 = (float)w.BrakeTemp;
                s.Compound2 = w.CompoundType;
                s.LateralForce2 = (float)w.LateralForce;
                break;
            default:
                s.TyreLeftC3 = left;
                s.TyreCenterC3 = center;
                s.TyreRightC3 = right;
                s.CarcassC3 = carcass;
                s.OptimalC3 = w.OptimalTemp;
                s.Pressure3 = LmuPressure.FromKpa(w.Pressure);
                s.Wear3 = (float)w.Wear;
                s.BrakeTemp3 = (float)w.BrakeTemp;
                s.Compound3 = w.CompoundType;
                s.LateralForce3 = (float)w.LateralForce;
                break;
        }
    }

    /// <summary>
    /// The loop count is capped by the array length and by NumVehicles clamped to zero. For
    /// example, a 104-entry array with NumVehicles 22 gives 22 iterations, and a negative count
    /// gives none. CarIndex is the array index, so skipped slots leave gaps in the numbering.
    /// </summary>
    private static List<RivalEntry> BuildRivals(in LmuObjectOut page)
    {
        var rivals = new List<RivalEntry>();
        LmuVehicleScoring[]? vehicles = page.Scoring.Vehicles;
        if (vehicles == null)
            return rivals;

        int count = Math.Min(vehicles.Length, Math.Max(0, page.Scoring.ScoringInfo.NumVehicles));
        for (int i = 0; i < count; i++)
        {
            LmuVehicleScoring v = vehicles[i];
            // A slot with place 0 and no driver or vehicle name is treated as empty and skipped.
            if (v.Place == 0 && Text(v.DriverName).Length == 0 && Text(v.VehicleName).Length == 0)
                continue;

            // BestSector2 is cumulative, so PartialMs subtracts sector 1. For example, 30.5 s and
            // 62.0 s give a BestSector2Ms of 31500. IsLapInvalidated is always false in this list.
            rivals.Add(new RivalEntry
            {
                CarIndex = i,
                CarId = v.Id,
                LeaderboardPosition = v.Place,
                WorldX = (float)v.Pos.X,
                WorldY = (float)v.Pos.Y,
                WorldZ = (float)v.Pos.Z,
                LapDistanceMeters = (float)v.LapDist,
                Name = Text(v.DriverName),
                CarModel = CarLabel(in page, i, v.VehicleName),
                IsPlayer = v.IsPlayer,
                LastLapTimeMs = SecondsToMs(v.LastLapTime),
                BestLapTimeMs = SecondsToMs(v.BestLapTime),
                BestSector1Ms = SecondsToMs(v.BestSector1),
                BestSector2Ms = PartialMs(v.BestSector1, v.BestSector2),
                LapsCompleted = v.TotalLaps,
                SpeedKmh = SpeedKmh(in v.LocalVel),
                IsLapInvalidated = false,
            });
        }

        return rivals;
    }

    /// <summary>
    /// Telemetry is paired with scoring by array index. It is used only when the index is inside
    /// both the telemetry array and ActiveVehicles. A car counts as the player if scoring says so
    /// or if its index equals the resolved player slot, so two cars can be marked.
    /// </summary>
    private static List<LmuFieldCar> BuildField(in LmuObjectOut page, int playerSlot)
    {
        var field = new List<LmuFieldCar>();
        LmuVehicleScoring[]? vehicles = page.Scoring.Vehicles;
        LmuVehicleTelemetry[]? telems = page.Telemetry.Vehicles;
        if (vehicles == null)
            return field;

        int count = Math.Min(vehicles.Length, Math.Max(0, page.Scoring.ScoringInfo.NumVehicles));
        for (int i = 0; i < count; i++)
        {
            LmuVehicleScoring sc = vehicles[i];
            LmuVehicleTelemetry tel = default;
            // The null-forgiving telems! below is reached only when hasTel has already checked
            // telems for null.
            bool hasTel = telems != null && i < telems.Length && i < page.Telemetry.ActiveVehicles;
            if (hasTel)
                tel = telems![i];

            int s1 = 0, s2 = 0, s3 = 0;
            CurrentSectors(in sc, ref s1, ref s2, ref s3);

            // CurrentLapTimeMs starts from scoring's TimeIntoLap and is replaced below by
            // LapTimeMs when telemetry exists.
            var fc = new LmuFieldCar
            {
                Slot = i,
                Id = sc.Id,
                Name = Text(sc.DriverName),
                Car = CarLabel(in page, i, sc.VehicleName),
                VehFilename = Text(sc.VehFilename),
                IsPlayer = sc.IsPlayer || i == playerSlot,
                Place = sc.Place,
                LapsCompleted = sc.TotalLaps,
                LastLapTimeMs = SecondsToMs(sc.LastLapTime),
                BestLapTimeMs = SecondsToMs(sc.BestLapTime),
                S1Ms = s1,
                S2Ms = s2,
                S3Ms = s3,
                LastS1Ms = SecondsToMs(sc.LastSector1),
                LastS2Ms = PartialMs(sc.LastSector1, sc.LastSector2),
                LapDistanceMeters = (float)sc.LapDist,
                SpeedKmh = SpeedKmh(in sc.LocalVel),
                CountLapFlag = sc.CountLapFlag,
                CurrentLapTimeMs = SecondsToMs(sc.TimeIntoLap),
            };

            if (hasTel)
            {
                fc.Gear = tel.Gear;
                fc.HasGear = true;
                fc.CurrentLapTimeMs = LapTimeMs(in tel, in sc);
                // Pedal keeps the larger of the filtered and unfiltered inputs and clamps it to
                // 0..1.
                fc.Throttle = Pedal(tel.UnfilteredThrottle, tel.FilteredThrottle);
                fc.Brake = Pedal(tel.UnfilteredBrake, tel.FilteredBrake);
                fc.Clutch = Pedal(tel.UnfilteredClutch, tel.FilteredClutch);
                fc.Steering = (float)tel.UnfilteredSteering;
                fc.VirtualEnergy = tel.VirtualEnergy;
                fc.LapInvalidated = tel.LapInvalidated;
            }

            field.Add(fc);
        }

        return field;
    }

    /// <summary>
    /// Produces one row per counted vehicle, including the empty slots that BuildRivals skips.
    /// Session-wide values are repeated on every row. LastSector2 is kept cumulative here, unlike
    /// in BuildField.
    /// </summary>
    private static List<LmuScoringRow> BuildScoring(in LmuObjectOut page)
    {
        var rows = new List<LmuScoringRow>();
        LmuVehicleScoring[]? vehicles = page.Scoring.Vehicles;
        if (vehicles == null)
            return rows;

        LmuScoringInfo info = page.Scoring.ScoringInfo;
        int count = Math.Min(vehicles.Length, Math.Max(0, info.NumVehicles));
        // Reading the clock once gives every row from this page the same timestamp.
        long now = DateTime.UtcNow.Ticks;
        for (int i = 0; i < count; i++)
        {
            LmuVehicleScoring v = vehicles[i];
            rows.Add(new LmuScoringRow
            {
                TimestampUtcTicks = now,
                GamePhase = info.GamePhase,
                YellowFlagState = info.YellowFlagState,
                Session = info.Session,
                NumVehicles = info.NumVehicles,
                Id = v.Id,
                Name = Text(v.DriverName),
                Car = Text(v.VehicleName),
                VehFilename = Text(v.VehFilename),
                ClassName = Text(v.VehicleClass),
                Place = v.Place,
                LapsCompleted = v.TotalLaps,
                Sector = v.Sector,
                FinishStatus = v.FinishStatus,
                LastLapTimeMs = SecondsToMs(v.LastLapTime),
                BestLapTimeMs = SecondsToMs(v.BestLapTime),
                LastS1Ms = SecondsToMs(v.LastSector1),
                LastS2CumulativeMs = SecondsToMs(v.LastSector2),
                LapDistanceMeters = (float)v.LapDist,
                SpeedKmh = SpeedKmh(in v.LocalVel),
                InPits = v.InPits,
                UnderYellow = v.UnderYellow,
                CountLapFlag = v.CountLapFlag,
                AttackMode = v.AttackMode,
                FuelFractionByte = v.FuelFraction,
                PosX = (float)v.Pos.X,
                PosY = (float)v.Pos.Y,
                PosZ = (float)v.Pos.Z,
            });
        }

        return rows;
    }

    /// <summary>
    /// Fills the live split times for the lap in progress. s1 is set once the car has left sector 1
    /// (idx 1 or 2). s2 is set only in the third sector, from the cumulative difference. For
    /// example, CurSector1 31.2 and CurSector2 64.0 with raw sector 0 give idx 2, so s1 is 31200
    /// and s2 is 32800. s3 is never written.
    /// </summary>
    private static void CurrentSectors(in LmuVehicleScoring score, ref int s1, ref int s2, ref int s3)
    {
        int idx = SectorIndex(score.Sector);
        if (score.CurSector1 > 0 && idx != 0)
            s1 = SecondsToMs(score.CurSector1);

        if (score.CurSector1 > 0 && score.CurSector2 > score.CurSector1 && idx == 2)
            s2 = SecondsToMs(score.CurSector2 - score.CurSector1);
    }

    /// <summary>
    /// Maps raw 1 to 0 and raw 2 to 1. Raw 0, negatives (clamped to 0) and anything 3 or higher all
    /// map to 2, so raw 0 is treated as the third sector.
    /// </summary>
    private static int SectorIndex(sbyte sector)
    {
        int idx = sector < 0 ? 0 : sector;
        return idx switch
        {
            1 => 0,
            2 => 1,
            _ => 2,
        };
    }

    /// <summary>
    /// The telemetry index is returned without a range check; callers guard it. Otherwise the first
    /// scoring row flagged IsPlayer within the counted range wins. If neither is found, slot 0 is
    /// used.
    /// </summary>
    private static int PlayerSlot(in LmuObjectOut page)
    {
        if (page.Telemetry.PlayerHasVehicle)
            return page.Telemetry.PlayerVehicleIdx;

        LmuVehicleScoring[]? vehicles = page.Scoring.Vehicles;
        if (vehicles == null)
            return 0;

        int count = Math.Min(vehicles.Length, Math.Max(0, page.Scoring.ScoringInfo.NumVehicles));
        for (int i = 0; i < count; i++)
        {
            if (vehicles[i].IsPlayer)
                return i;
        }

        return 0;
    }

    /// <summary>
    /// Returns a default struct, with null arrays and zero numbers, when the array is null or the
    /// slot is out of range.
    /// </summary>
    private static LmuVehicleTelemetry SlotTelemetry(in LmuObjectOut page, int slot)
    {
        LmuVehicleTelemetry[]? vehicles = page.Telemetry.Vehicles;
        if (vehicles != null && slot >= 0 && slot < vehicles.Length)
            return vehicles[slot];

        return default;
    }

    /// <summary>
    /// The first counted row that is flagged IsPlayer or has a matching Id is returned. Only if
    /// none matches does the slot index decide, and only if it lies within the counted range.
    /// </summary>
    private static LmuVehicleScoring PlayerScore(in LmuObjectOut page, int telemId, int slot)
    {
        LmuVehicleScoring[]? vehicles = page.Scoring.Vehicles;
        if (vehicles == null)
            return default;

        int count = Math.Min(vehicles.Length, Math.Max(0, page.Scoring.ScoringInfo.NumVehicles));
        for (int i = 0; i < count; i++)
        {
            if (vehicles[i].IsPlayer || vehicles[i].Id == telemId)
                return vehicles[i];
        }

        if (slot >= 0 && slot < count)
            return vehicles[slot];

        return default;
    }

    /// <summary>
    /// Session numbers outside 0..13 map to an empty string.
    /// </summary>
    private static string MapSession(int session)
    {
        return session switch
        {
            0 => "Test",
            >= 1 and <= 4 => "Practice",
            >= 5 and <= 8 => "Qualifying",
            9 => "Warmup",
            >= 10 and <= 13 => "Race",
            _ => string.Empty,
        };
    }

    /// <summary>
    /// int.MinValue has only the sign bit set, so any negative value counts as pit lane.
    /// </summary>
    private static bool PitLane(int currentSector) => (currentSector & int.MinValue) != 0;

    /// <summary>
    /// Takes the velocity's magnitude in m/s and multiplies by 3.6. For example, (30, 0, 40) is 50
    /// m/s, which becomes 180 km/h.
    /// </summary>
    private static float SpeedKmh(in LmuVect3 v)
    {
        double ms = Math.Sqrt(v.X * v.X + v.Y * v.Y + v.Z * v.Z);
        return (float)(ms * 3.6);
    }

    private static float Pedal(double unfiltered, double filtered)
    {
        // NaN in either input makes this comparison false and picks filtered. A NaN result then
        // maps to 0.
        double raw = unfiltered >= filtered ? unfiltered : filtered;
        if (double.IsNaN(raw) || raw <= 0)
            return 0f;
        if (raw >= 1)
            return 1f;
        return (float)raw;
    }

    /// <summary>
    /// Prefers elapsed time minus lap start when it lies between 0 and 21600 s (a quarter of
    /// 86400). A NaN, negative or larger difference falls back to scoring's TimeIntoLap.
    /// </summary>
    private static int LapTimeMs(in LmuVehicleTelemetry telem, in LmuVehicleScoring score)
    {
        double fromStart = telem.ElapsedTime - telem.LapStartEt;
        if (fromStart > 0 && fromStart < 86400 * 0.25 && !double.IsNaN(fromStart))
            return SecondsToMs(fromStart);
        return SecondsToMs(score.TimeIntoLap);
    }

    /// <summary>
    /// Zero, negative, NaN and infinite inputs give 0. Other values are rounded to whole
    /// milliseconds, so 83.4567 s becomes 83457.
    /// </summary>
    private static int SecondsToMs(double seconds)
    {
        if (seconds <= 0 || double.IsNaN(seconds) || double.IsInfinity(seconds))
            return 0;
        return (int)Math.Round(seconds * 1000.0);
    }

    /// <summary>
    /// Splits a cumulative time into its last part. It returns 0 when the first time is missing or
    /// the cumulative time is smaller, for example when sector 2 is not yet set.
    /// </summary>
    private static int PartialMs(double first, double cumulative)
    {
        if (first <= 0 || cumulative < first)
            return 0;
        return SecondsToMs(cumulative - first);
    }

    /// <summary>
    /// Readings of 1 K or less, and NaN, give 0. For example, 353.15 K becomes 80 °C.
    /// </summary>
    private static float KelvinToC(double kelvin)
    {
        if (kelvin <= 1.0 || double.IsNaN(kelvin))
            return 0f;
        return (float)(kelvin - 273.15);
    }

    /// <summary>
    /// A null array or an out-of-range index gives 0 instead of throwing.
    /// </summary>
    private static float KelvinToC(double[]? temps, int index)
    {
        if (temps == null || index < 0 || index >= temps.Length)
            return 0f;
        return KelvinToC(temps[index]);
    }

    /// <summary>
    /// An out-of-range index gives 0.
    /// </summary>
    private static byte At(byte[] raw, int index)
    {
        if (index < 0 || index >= raw.Length)
            return 0;
        return raw[index];
    }

    /// <summary>
    /// Decodes a fixed-size byte buffer as UTF-8 up to the first zero byte and trims the result.
    /// For example, "Spa \0xyz" becomes "Spa". A buffer that starts with zero gives an empty
    /// string.
    /// </summary>
    private static string Text(byte[]? raw)
    {
        if (raw == null || raw.Length == 0)
            return string.Empty;

        int end = Array.IndexOf(raw, (byte)0);
        if (end < 0)
            end = raw.Length;
        if (end == 0)
            return string.Empty;

        return System.Text.Encoding.UTF8.GetString(raw, 0, end).Trim();
    }

    /// <summary>
    /// Prefers the telemetry model name for an active slot. It falls back to the scoring vehicle
    /// name when that slot has no telemetry or the model is blank.
    /// </summary>
    private static string CarLabel(in LmuObjectOut page, int slot, byte[]? vehicleName)
    {
        LmuVehicleTelemetry[]? vehicles = page.Telemetry.Vehicles;
        if (vehicles != null && slot >= 0 && slot < vehicles.Length && slot < page.Telemetry.ActiveVehicles)
        {
            string model = Text(vehicles[slot].VehicleModel);
            if (model.Length > 0)
                return model;
        }

        return Text(vehicleName);
    }

    /// <summary>
    /// A preferred buffer that is blank after trimming counts as missing, so the fallback is
    /// decoded.
    /// </summary>
    private static string FirstText(byte[]? preferred, byte[]? fallback)
    {
        string a = Text(preferred);
        return a.Length > 0 ? a : Text(fallback);
    }
}
