/*
 * Exercises the focuser objects of a hub connected through HubTest directly in process. It covers
 * movement, halt, homing, sync, centering, temperature compensation, saved settings and refused
 * requests. Moves run on the hub while the calls return at once, so tests poll with WaitFor for
 * intermediate and final states. Tests that write settings call Reconnect before asserting, so the
 * values checked are the ones read again after a fresh connection.
 */
using System;
using System.Threading;
using TorriTor;
using Xunit;

namespace Tests
{
    public class FocuserTests : HubTest
    {
        public FocuserTests(StandInFixture fixture) : base(fixture)
        {
        }

        [Fact]
        public void MoveReportsThePositionAsItChanges()
        {
            var focuser = Connect().Focuser1;
            int start = focuser.Position;
            // The target is 3000 steps away in whichever direction keeps it inside the travel.
            // Below 60000 it goes up, otherwise down; for example, a start of 64000 gives 61000.
            int target = start < 60000 ? start + 3000 : start - 3000;

            focuser.Move(target);

            Assert.True(focuser.IsMoving);
            // The first wait catches an in-between position, showing that Position is reported
            // during the move and not only at its end.
            WaitFor(() => focuser.Position != start && focuser.Position != target);
            WaitFor(() => !focuser.IsMoving && focuser.Position == target);
        }

        [Fact]
        public void HaltStopsAMove()
        {
            var focuser = Connect().Focuser1;
            int start = focuser.Position;
            // Placing the target 50000 steps away keeps the move running when Halt is sent; a
            // start of 10000 gives 60000.
            int target = start < 60000 ? start + 50000 : start - 50000;
            focuser.Move(target);
            WaitFor(() => focuser.Position != start);

            focuser.Halt();

            // Two readings half a second apart after Halt must agree, IsMoving must be false, and
            // the stop must fall short of the target.
            Thread.Sleep(500);
            int stopped = focuser.Position;
            Thread.Sleep(500);
            Assert.False(focuser.IsMoving);
            Assert.Equal(stopped, focuser.Position);
            Assert.NotEqual(target, stopped);
        }

        [Fact]
        public void HomeGoesToZero()
        {
            var focuser = Connect().Focuser1;
            Assert.True(focuser.CanHome);

            focuser.Home();

            // Homing is flagged as soon as Home returns. The end state needs IsHomed, not homing,
            // and position zero all at once.
            Assert.True(focuser.IsHoming);
            WaitFor(() => focuser.IsHomed && !focuser.IsHoming && focuser.Position == 0);
        }

        [Fact]
        public void SyncSetsThePositionWithoutMoving()
        {
            var focuser = Connect().Focuser2;

            // Sync only relabels the current position. It reads back 12345 at once and again after
            // 600 ms, with no move started.
            focuser.Sync(12345);

            Assert.Equal(12345, focuser.Position);
            Thread.Sleep(600);
            Assert.Equal(12345, focuser.Position);
            Assert.False(focuser.IsMoving);
        }

        [Fact]
        public void CenterMovesToHalfTheTravel()
        {
            var focuser = Connect().Focuser2;

            focuser.Center();

            // Center aims at MaxStep / 2 with integer division, so 65535 gives 32767. The wider
            // WaitFor limit allows for a trip of up to half the travel.
            WaitFor(() => !focuser.IsMoving && focuser.Position == focuser.MaxStep / 2, 30);
        }

        [Fact]
        public void TemperatureCompensationTurnsOnAndOff()
        {
            var hub = Connect();
            var focuser = hub.Focuser1;
            Assert.True(focuser.TempCompAvailable);
            Assert.InRange(focuser.Temperature, 0, 40);

            focuser.TempComp = true;
            Reconnect(hub);
            Assert.True(focuser.TempComp);

            focuser.TempComp = false;
            Reconnect(hub);
            Assert.False(focuser.TempComp);
        }

        [Fact]
        public void SettingsAreSavedReadBackAndReset()
        {
            var hub = Connect();
            var focuser = hub.InternalFocuser2;
            // The raw reading is the reported temperature minus the current offset. After setting
            // offset 1.5, the reported value should equal that raw reading plus 1.5 to one decimal
            // place.
            double temperature = focuser.Temperature - focuser.TemperatureOffset;

            focuser.Nickname = "Guide Scope";
            focuser.DeviceType = "FD";
            focuser.SetMaxStep(50000);
            focuser.StepSize = 1.5;
            focuser.BacklashCompEnabled = false;
            focuser.BacklashCompSteps = 120;
            focuser.Reverse = true;
            focuser.TempCompAtStart = true;
            focuser.HomeOnStart = false;
            focuser.TemperatureOffset = 1.5;
            Reconnect(hub);

            Assert.Equal("Guide Scope", focuser.Nickname);
            Assert.Equal("FD", focuser.DeviceType);
            Assert.Equal(50000, focuser.MaxStep);
            Assert.Equal(1.5, focuser.StepSize);
            Assert.False(focuser.BacklashCompEnabled);
            Assert.Equal(120u, focuser.BacklashCompSteps);
            Assert.True(focuser.Reverse);
            Assert.True(focuser.TempCompAtStart);
            Assert.False(focuser.HomeOnStart);
            Assert.Equal(temperature + 1.5, focuser.Temperature, 1);

            // The offset is set back to 0 by hand. The checks after ResetDefaults do not cover it,
            // StepSize, the backlash steps or TempCompAtStart.
            focuser.TemperatureOffset = 0;
            focuser.ResetDefaults();

            Assert.Equal("Focuser 2", focuser.Nickname);
            Assert.Equal("FA", focuser.DeviceType);
            Assert.Equal(65535, focuser.MaxStep);
            Assert.True(focuser.BacklashCompEnabled);
            Assert.False(focuser.Reverse);
            Assert.True(focuser.HomeOnStart);
        }

        [Fact]
        public void TemperatureCompensationReportIsRead()
        {
            var focuser = Connect().InternalFocuser2;

            // Resetting first keeps an earlier report from satisfying the wait. The raw request
            // goes straight through the hub's communicator with no waiter, so only the parsed
            // reply can set the event within four seconds.
            focuser.TempCompReceivedEvent.Reset();
            Hub.focuserCommunicator.SendString("<F2GETTCI>", null);

            Assert.True(focuser.TempCompReceivedEvent.WaitOne(4000));
        }

        [Fact]
        public void TemperatureCompensationPresetsAreSaved()
        {
            var hub = Connect();
            var focuser = hub.InternalFocuser1;

            // Each preset letter gets values from its distance past '@'. A is 1, so A gets
            // coefficient -100 and intercept 1000, while E gets -500 and 5000.
            foreach (char mode in "ABCDE")
            {
                focuser.SetTempCoeffName(mode, "Scope " + mode);
                focuser.SetTempCoeff(mode, -100 * (mode - '@'));
                focuser.SetTempCompIntercept(mode, 1000 * (mode - '@'));
            }
            focuser.SetTempCompMode('C');
            Reconnect(hub);

            foreach (char mode in "ABCDE")
            {
                Assert.Equal("Scope " + mode, focuser.GetTempCoeffName(mode));
                Assert.Equal(-100 * (mode - '@'), focuser.GetTempCoeffValue(mode));
                Assert.Equal(1000 * (mode - '@'), focuser.GetTempCompIntercept(mode));
            }
            Assert.Equal('C', focuser.TempCompMode);
        }

        [Fact]
        public void FocuserRefusesWhatTheHubCannotDo()
        {
            var focuser = Hub.InternalFocuser1;
            // Before Connect both reading and moving throw NotConnectedException.
            Assert.Throws<ASCOM.NotConnectedException>(() => focuser.Position);
            Assert.Throws<ASCOM.NotConnectedException>(() => focuser.Move(10));

            Connect();
            // Once connected, a target one past MaxStep and a preset letter outside A to E throw
            // InvalidValueException.
            Assert.Throws<ASCOM.InvalidValueException>(() => focuser.Move(focuser.MaxStep + 1));
            Assert.Throws<ASCOM.InvalidValueException>(() => focuser.SetTempCoeff('F', 10));
        }
    }
}
