// Links an account by id and password, runs one job on it, prints the result and unlinks it.
using Milenex.MultiAccount;

// Exit code 2 marks a usage error, kept apart from 1, which the program returns when the job ends
// other than SUCCEEDED.
if (args.Length != 7) {
  Console.Error.WriteLine("usage: LinkAndRunJob BASE_URL CLIENT_ID CLIENT_SECRET PROVIDER LOGIN_ID PASSWORD ACTION");
  return 2;
}
var (provider, action) = (args[3], args[6]);
// localdev: true is what allows a plain http loopback base URL. OfflineTests show that without it,
// or for a non-loopback host, such a URL is refused.
using var client = new MilenexClient(new Uri(args[0]), "sandbox", args[1], args[2], localdev: true);
Console.WriteLine("catalog: " + (await client.GetProviderCatalogAsync()).ToJsonString());
var link = await client.LinkIdPasswordAsync(provider, args[4], args[5], MilenexClient.NewOperationId());
var linkId = (string)link["account_link_id"]!;
Console.WriteLine("linked: " + linkId);
await client.ProbeConnectionAsync(linkId);
// A fresh key on each run means a rerun submits a new job. Reusing an old key would instead return
// the first job.
var job = await client.SubmitJobAsync(provider, action, linkId, Guid.NewGuid().ToString("N"));
var jobId = (string)job["job_id"]!;
var status = (string)job["status"]!;
Console.WriteLine("job " + jobId + ": " + status);
// Polls every 500 ms with no limit, so the loop ends only once the status leaves QUEUED and
// RUNNING.
while (status is "QUEUED" or "RUNNING") {
  await Task.Delay(500);
  status = (string)(await client.GetJobAsync(jobId))["status"]!;
  Console.WriteLine("job " + jobId + ": " + status);
}
if (status == "SUCCEEDED") Console.WriteLine("result: " + (await client.GetJobResultAsync(jobId)).ToJsonString());
// Unlinks whatever the job's outcome, as long as no call above has thrown.
await client.UnlinkConnectionAsync(linkId);
Console.WriteLine("unlinked: " + linkId);
return status == "SUCCEEDED" ? 0 : 1;
