/*
 * Keeps the rows that the main window lists, fed by one background Discoverer. Each cycle's list of
 * nodes is taken on the discoverer's thread, then applied on the SynchronizationContext captured at
 * construction (the window's UI thread): a node whose IP has a row refreshes that row, a new node
 * adds a row and the rows are sorted by name. Rows not seen in a cycle stay; LastUpdate tells when
 * they were last seen.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using Lantedor.Production.ApplianceDiscovery.Helpers;
using Lantedor.Production.ApplianceDiscovery.Lib;

namespace Lantedor.Production.ApplianceDiscovery.Model
{
    public class DiscoveryModel
    {
        private readonly SynchronizationContext m_context;
        private readonly Discoverer m_discoverer = new Discoverer();

        public ObservableCollection<ExtendedDiscoveryNodeModel> Nodes { get; } = new ObservableCollection<ExtendedDiscoveryNodeModel>();

        public DiscoveryModel()
        {
            m_context = SynchronizationContext.Current ?? new SynchronizationContext();
            m_discoverer.OperationCycled += DiscovererOnOperationCycled;
        }

        public void StartDiscovery()
        {
            m_discoverer.StartDiscoverer();
        }

        public void StopDiscovery()
        {
            m_discoverer.StopDiscoverer();
        }

        private void DiscovererOnOperationCycled(object sender, EventArgs e)
        {
            // The discoverer hands over a new list each cycle and leaves it unchanged after.
            var nodes = m_discoverer.DiscoveredNodes;
            m_context.Post(state =>
            {
                var added = false;
                foreach (var node in nodes)
                {
                    var row = Nodes.FirstOrDefault(n => n.Ip.Equals(node.Ip));
                    if (row == null)
                    {
                        Nodes.Add(ExtendedDiscoveryNodeModel.GetCopy(node, this));
                        added = true;
                        continue;
                    }
                    row.Name = node.Name;
                    row.MacAddress = node.MacAddress;
                    row.LastUpdate = DateTime.Now;
                }
                if (added)
                    Nodes.Sort(n => n.Name);
            }, null);
        }
    }
}
