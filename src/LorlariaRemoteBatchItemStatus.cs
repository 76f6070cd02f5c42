/*
 * Status values for one batch item, from Queued through Solving and Importing to Completed, Failed
 * or Canceled.
 */
namespace ModelingCommands;

internal enum LorlariaRemoteBatchItemStatus
{
    Queued = 0,
    Solving = 1,
    Importing = 2,
    Completed = 3,
    Failed = 4,
    Canceled = 5,
}
