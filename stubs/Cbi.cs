// Stand-in for NinjaTrader 8 (NinjaTrader.Cbi: instruments, connections, operations, priorities).
using System;
using System.Collections.Generic;

namespace NinjaTrader.Cbi
{
    public enum ConnectionStatus { Connected, Connecting, ConnectionLost, Disconnected, Disconnecting }

    public enum Operation { Add, Update, Remove }

    public enum Priority { Low, Medium, High }

    public class MasterInstrument
    {
        public MasterInstrument(string name, double tickSize)
        {
            Name = name;
            TickSize = tickSize;
        }

        public string Name { get; private set; }
        public double TickSize { get; private set; }

        public double RoundToTickSize(double price) { return Math.Round(price / TickSize) * TickSize; }
    }

    public class Instrument
    {
        public Instrument(string fullName, MasterInstrument masterInstrument)
        {
            FullName = fullName;
            MasterInstrument = masterInstrument;
        }

        public string FullName { get; private set; }
        public MasterInstrument MasterInstrument { get; private set; }

        public override string ToString() { return FullName; }
    }

    // A data connection; the host adds the live ones to Connections.
    public class Connection
    {
        private static readonly List<Connection> connections = new List<Connection>();

        public Connection(string name) { Name = name; }

        public static List<Connection> Connections { get { return connections; } }

        public string Name { get; private set; }
        /// <summary>
        /// Status and PriceStatus change here only when the host sets them; in NinjaTrader they
        /// follow the live connection.
        /// </summary>
        public ConnectionStatus Status { get; set; }
        public ConnectionStatus PriceStatus { get; set; }
    }

    public class ConnectionStatusEventArgs : EventArgs
    {
        public ConnectionStatusEventArgs(Connection connection, ConnectionStatus status, ConnectionStatus priceStatus)
        {
            Connection = connection;
            Status = status;
            PriceStatus = priceStatus;
        }

        public Connection Connection { get; private set; }
        public ConnectionStatus Status { get; private set; }
        public ConnectionStatus PriceStatus { get; private set; }
    }
}
