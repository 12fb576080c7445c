using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Management;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Management.Infrastructure;
using Seer.AccessControl.Lib;
using WmiStandIn;
using Xunit;

namespace Seer.AccessControl.Lib.Tests
{
    public class SecurityEventTests
    {
        /// <summary>
        /// Bounds each blocking take and each WhenAny race, so an event that never arrives fails
        /// the test instead of hanging it.
        /// </summary>
        private static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);

        private static StandInInstance AccessEvent()
        {
            // Arguments after the class name are name/value pairs, with a nested Lnl_Alarm as the
            // Alarm value; DerivedFrom marks the instance as a subclass of Lnl_SecurityEvent.
            return new StandInInstance("Lnl_AccessEvent", "Description", "Access Granted", "Type", 0, "SubType", 3,
                "PANELID", 1, "DEVICEID", 2, "SECONDARYDEVICEID", 0, "CardNumber", 1234L, "TIME_CREATED", "20261213120000",
                "Alarm", new StandInInstance("Lnl_Alarm", "Description", "Granted Alarm")).DerivedFrom("Lnl_SecurityEvent");
        }

        private static void AssertAccessEvent(LenelSecurityEvent securityEvent)
        {
            // AlarmDescription comes from the nested alarm's Description and BadgeId from
            // CardNumber 1234; SystemPropertyClass is the concrete class name, not the base class.
            Assert.Equal("Granted Alarm|1234|Access Granted|2|1|0|3|0|20261213120000|Lnl_AccessEvent", string.Join("|",
                securityEvent.AlarmDescription, securityEvent.BadgeId, securityEvent.Description, securityEvent.DeviceId,
                securityEvent.PanelId, securityEvent.SecondaryDeviceId, securityEvent.SubType, securityEvent.Type,
                securityEvent.TimeCreated, securityEvent.SystemPropertyClass));
            // DEVICEID is 2 and SECONDARYDEVICEID is 0, so only the device check holds.
            Assert.True(securityEvent.IsDeviceEvent());
            Assert.False(securityEvent.IsSecondaryDeviceEvent());
        }

        [Fact]
        public void WatcherFillsSecurityEvents()
        {
            StandInServer server;
            LenelWmiDAL dal = LenelWmiDALTests.NewDal(out server);
            // EventArrived can fire on another thread, so events are queued here and taken with a
            // timeout.
            BlockingCollection<ManagementBaseObject> arrived = new BlockingCollection<ManagementBaseObject>();
            ManagementEventWatcher watcher = dal.GetSecurityEventWatcher();
            watcher.EventArrived += (sender, e) => arrived.Add(e.NewEvent);
            watcher.Start();
            server.RaiseEvent(LenelWmiDALTests.ONGUARD, AccessEvent());
            server.RaiseEvent(LenelWmiDALTests.ONGUARD, new StandInInstance("Lnl_SecurityEvent", "SECONDARYDEVICEID", 2));
            watcher.Stop();

            ManagementBaseObject first;
            ManagementBaseObject second;
            Assert.True(arrived.TryTake(out first, Wait));
            Assert.True(arrived.TryTake(out second, Wait));
            AssertAccessEvent(new LenelSecurityEvent(first));
            Assert.Contains("Main Property: <Alarm> - <Property: <Description> - <Granted Alarm>\n>",
                WmiUtility.FormatEventProperties(first));

            LenelSecurityEvent bare = new LenelSecurityEvent(second);
            // With only SECONDARYDEVICEID set, missing strings map to empty, DeviceId and PanelId
            // to 0, and SubType and Type to -1.
            Assert.Equal("||0|0|-1|-1||Lnl_SecurityEvent", string.Join("|", bare.AlarmDescription, bare.Description,
                bare.DeviceId, bare.PanelId, bare.SubType, bare.Type, bare.TimeCreated, bare.SystemPropertyClass));
            Assert.False(bare.IsDeviceEvent());
            Assert.True(bare.IsSecondaryDeviceEvent());
            // BadgeId is left out of the join above; ToString shows it as (null).
            Assert.Contains("BadgeId: (null)" + Environment.NewLine, bare.ToString());
        }

        [Fact]
        public async Task CimSubscriptionFillsSecurityEvents()
        {
            StandInServer server;
            LenelWmiDAL dal = LenelWmiDALTests.NewDal(out server);
            using (CimSession session = dal.CreateCimSession())
            using (CancellationTokenSource cancel = new CancellationTokenSource())
            {
                IEnumerator<CimSubscriptionResult> results = dal.CreateCimSessionSubscription(session, cancel.Token);
                // MoveNext blocks until an event arrives, so it must already be waiting on a
                // worker task when the event is raised.
                Task<bool> next = Task.Run(() => results.MoveNext());
                server.RaiseEvent(LenelWmiDALTests.ONGUARD, AccessEvent());
                // Assert.Same shows that the MoveNext task finished before the delay did.
                Assert.Same(next, await Task.WhenAny(next, Task.Delay(Wait)));
                Assert.True(await next);
                AssertAccessEvent(new LenelSecurityEvent(results.Current.Instance));
                Assert.Contains("Main Property: <Alarm> - <Property: <Description> - <Granted Alarm>\n>",
                    WmiUtility.FormatEventProperties(results.Current.Instance));

                next = Task.Run(() => results.MoveNext());
                // Cancelling the token ends the enumeration, so the pending MoveNext returns false
                // instead of blocking.
                cancel.Cancel();
                Assert.Same(next, await Task.WhenAny(next, Task.Delay(Wait)));
                Assert.False(await next);
            }
        }

        [Fact]
        public void CimFailureBecomesText()
        {
            StandInServer server;
            LenelWmiDAL dal = LenelWmiDALTests.NewDal(out server, "wrong");
            // The CimException surfaces from creating the session and subscription or from the
            // first MoveNext, all inside one lambda.
            CimException failure = Assert.Throws<CimException>(() =>
                dal.CreateCimSessionSubscription(dal.CreateCimSession(), CancellationToken.None).MoveNext());

            string text = WmiUtility.FormatCimException(failure);
            // The formatted text holds the error code by name and the exception's own ToString
            // output.
            Assert.Contains("Error Code = AccessDenied" + Environment.NewLine, text);
            Assert.Contains("Exception = " + failure, text);
        }
    }
}
