/*
 * Names the four states a call can be in.
 */
namespace Albatross.Core;

/// <summary>
/// Idle comes first, so it is the default value of a CallState.
/// </summary>
public enum CallState { Idle, Calling, Ringing, Active }
