/*
 * Defines the outcomes a box can report when offered a configuration.
 */
namespace Calvavio.ErcMediaBox.Services;

public enum ConfigurationAcceptance { Accepted, Duplicate, Busy }
