namespace Albatross.Core;

/// <summary>The state of one transfer.</summary>
public enum TransferState { Waiting, Sending, Receiving, Sent, Received, Failed, Cancelled }
