/*
 * Checks the window model against live fake appliances, and checks the row commands, the RDP file
 * writer and the list sort extension. The model test watches rows form and rename while discovery
 * runs, then checks that they freeze once it stops. The other tests run without a network.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using Lantedor.Production.ApplianceDiscovery.Helpers;
using Lantedor.Production.ApplianceDiscovery.Model;
using Xunit;

namespace Lantedor.Production.ApplianceDiscovery.Tests
{
    [Collection("Appliance")]
    public class DiscoveryModelTests
    {
        /// <summary>
        /// ToList takes a copy, because the model's posted updates may change Nodes while it is
        /// being read. Rows appear in collection order, so these strings check the model's own
        /// sort.
        /// </summary>
        private static string Rows(DiscoveryModel model)
            => string.Join(" ", model.Nodes.ToList().Select(n => $"{n.Name}@{n.Ip}"));

        /// <summary>
        /// Polls for about ten seconds at most and returns quietly on timeout. The Assert that
        /// follows reports any failure.
        /// </summary>
        private static void WaitFor(Func<bool> condition)
        {
            for (var i = 0; i < 100 && !condition(); i++)
                Thread.Sleep(100);
        }

        [Fact]
        public void RowsFollowTheAppliancesUntilStopped()
        {
            // The first address gets "beta", so sorting by IP and sorting by name differ. The
            // expected string therefore proves the rows are sorted by name.
            using (var appliance = new Appliance("beta", "alpha"))
            {
                var model = new DiscoveryModel();
                model.StartDiscovery();
                try
                {
                    WaitFor(() => Rows(model) == "alpha@10.27.28.3 beta@10.27.28.2");
                    Assert.Equal("alpha@10.27.28.3 beta@10.27.28.2", Rows(model));

                    // A known IP refreshes its existing row in place and adds no row, so no
                    // re-sort happens. Alpha stays ahead of gamma in any case.
                    appliance.Names[Appliance.First] = "gamma";
                    WaitFor(() => Rows(model) == "alpha@10.27.28.3 gamma@10.27.28.2");
                    Assert.Equal("alpha@10.27.28.3 gamma@10.27.28.2", Rows(model));
                }
                finally
                {
                    model.StopDiscovery();
                }

                appliance.Names[Appliance.First] = "delta";
                Thread.Sleep(3000);
                // Three seconds after stopping, the rename to delta still has not reached the
                // rows.
                Assert.Equal("alpha@10.27.28.3 gamma@10.27.28.2", Rows(model));
            }
        }
    }

    public class RowTests
    {
        [Fact]
        public void CopyCommandsNeedAMacAddress()
        {
            var row = new ExtendedDiscoveryNodeModel { Name = "alpha", Ip = IPAddress.Loopback };
            // Both copy commands are disabled while the row has no MAC address.
            Assert.False(row.CopyInfoToClipboardCommand.CanExecute(null));
            Assert.False(row.CopyMacToClipboardCommand.CanExecute(null));

            row.MacAddress = "02-00-00-00-00-09";
            Assert.True(row.CopyInfoToClipboardCommand.CanExecute(null));
            Assert.True(row.CopyMacToClipboardCommand.CanExecute(null));
        }
    }

    public class RemoteDesktopHelperTests
    {
        [Fact]
        public void RdcWritesAConnectionFile()
        {
            var folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            try
            {
                string file;
                // The values 768 and 1024 become the desktop height and width. The file is named
                // after the appliance, inside a folder that does not exist beforehand.
                RemoteDesktopHelper.Rdc(folder, "10.27.28.2", "alpha", "Admin", "secret", out file, 768, 1024, false);
                Assert.Equal(Path.Combine(folder, "RDC_alpha.rdp"), file);
                var lines = File.ReadAllLines(file);
                Assert.Contains("full address:s:10.27.28.2", lines);
                Assert.Contains("username:s:Admin", lines);
                Assert.Contains("desktopwidth:i:1024", lines);
                Assert.Contains("desktopheight:i:768", lines);
                // The password line holds only uppercase hex byte pairs.
                Assert.Matches("^password 51:b:([0-9A-F]{2})+$", lines.Single(l => l.StartsWith("password 51:b:")));

                // An empty password is refused with ArgumentNullException.
                Assert.Throws<ArgumentNullException>(() =>
                    RemoteDesktopHelper.Rdc(folder, "10.27.28.2", "alpha", "Admin", "", out file, 768, 1024, false));
                // A width of 799 is out of range, while 1024 is accepted.
                Assert.Throws<ArgumentOutOfRangeException>(() =>
                    RemoteDesktopHelper.Rdc(folder, "10.27.28.2", "alpha", "Admin", "secret", out file, 768, 799, false));
            }
            finally
            {
                // The folder is removed even when an assertion fails.
                if (Directory.Exists(folder))
                    Directory.Delete(folder, true);
            }
        }
    }

    public class ListExtensionTests
    {
        [Fact]
        public void SortOrdersInPlace()
        {
            // Declaring the variable as IList<int> makes these calls bind to the ListExtension
            // Sort.
            IList<int> list = new List<int> { 3, 1, 2 };
            list.Sort(x => x, ListExtension.SortDirection.Descending);
            Assert.Equal(new[] { 3, 2, 1 }, list);
            list.Sort(x => x, ListExtension.SortDirection.Ascending);
            Assert.Equal(new[] { 1, 2, 3 }, list);
            list = new List<int> { 3, 1, 2 };
            // With no direction given, the sort is ascending.
            list.Sort(x => x);
            Assert.Equal(new[] { 1, 2, 3 }, list);
        }
    }
}
