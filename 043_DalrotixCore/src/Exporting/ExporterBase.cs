/*
 * Runs an export callback between Started and Finished notifications. Any exception is passed to
 * Errored as text, so Export returns null on failure instead of throwing.
 */
using Dalrotix.WebsiteAuditor.Abstractions.Configuration;

namespace Dalrotix.Core.Exporting;

public abstract class ExporterBase {
	public Action Started;

	public Action<string> Finished;

	public Action<int> Update;

	public Action<string> Errored;

	public bool IsCancelled { get; private set; }

	protected Serilog.ILogger Logger { get; }

	public DalrotixConfig DalrotixConfig { get; }

	protected ExporterBase(Serilog.ILogger logger) {
		DalrotixConfig = StaticServiceProvider.Common.DalrotixConfig;
		Logger = logger.ForContext(GetType());
	}

	protected string Export(Func<string> doExport) {
		Started?.Invoke();
		string? result = null;
		try {
			result = doExport();
			Update?.Invoke(100);
		} catch (Exception ex) {
			Errored?.Invoke(ex.ToString());
		} finally {
			// Runs on success and failure alike, so Finished receives the result, or null after a
			// failure.
			Update?.Invoke(100);
			Finished?.Invoke(result);
		}
		return result;
	}

}	
