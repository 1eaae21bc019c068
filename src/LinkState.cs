/*
 * Connection states of the M350 link, from closed port to responding.
 */
namespace M350Remote;

public enum LinkState { NotConnected, PortOpen, Assumed, Confirmed, NotResponding }
