using System.IO;
using System.Windows;
using BrareTec.Phone;
using BrareTec.Strings;
using Garvora.Platform;
using Garvora.UI.Controls;
using Windows.ApplicationModel;
using Windows.ApplicationModel.Core;
using Windows.Management.Deployment;
using Windows.System;

namespace BrareTec.Screens.Phone;

/// <summary>
/// Передаёт звонок из Business во встроенное приложение «Телефон». Маршрут выбирает
/// <see cref="PhoneHandoffPlan"/>. Если приложения нет, номер набирается через tel:-URI,
/// а пользователю один раз предлагается установить «Телефон».
/// </summary>
public static class PhoneHandoff
{
	/// <summary>
	/// Кэш результата Probe на 1 минуту, чтобы не опрашивать PackageManager при каждом наборе.
	/// </summary>
	private static readonly Lock Gate = new();
	private static Installed? _installed;
	private static DateTimeOffset _probedAt;

	public sealed record Installed(bool Protocol, string? FamilyName);

	public static bool Dial(string phone)
		=> Dial(phone, null, null, null, null);

	/// <summary>
	/// Набор номера с контекстом источника (имя, ссылка, точка, владелец) для выбора маршрута.
	/// </summary>
	public static bool Dial(string phone, string? displayName, string? sourceRef,
		string? locationId, string? ownerId = null)
	{
		Installed? probe = Probe();

		PhoneHandoffPlan.CallPlan? plan = PhoneHandoffPlan.Plan(phone, displayName, ownerId, locationId,
			"business", sourceRef, probe?.Protocol ?? false);
		if (plan is null)
			return false;

		switch (plan.Route)
		{
			case PhoneHandoffPlan.Route.Contact:
				bool opened = External.Open(PhoneHandoffPlan.PhoneUri(plan)!);

				// Не удалось открыть через протокол — набираем через tel:.
				if (!opened)
					opened = OpenTel(plan.Number);
				return opened;

			case PhoneHandoffPlan.Route.Protocol:
				return OpenTel(plan.Number);

			default:
				// Встроенного приложения нет: набираем через tel: и один раз
				// предлагаем установить «Телефон».
				bool launched = OpenTel(plan.Number);

				if (launched)
					MaybeSuggestInstall();

				return launched;
		}
	}

	/// <summary>
	/// Открывает приложение «Телефон»: через протокол, запуском пакета или, если его нет,
	/// страницей в магазине.
	/// </summary>
	public static async Task<bool> OpenPhoneAsync()
	{
		Installed? installed = Probe(force: true);
		if (installed is { Protocol: true } && External.Open("garvora-phone:"))
			return true;

		bool launched = installed?.FamilyName is { } family && await LaunchPackageAsync(family);

		if (launched)
			return true;

		return External.Open(PhoneHandoffPlan.StoreUri) || External.Open(PhoneHandoffPlan.StoreWebUri);
	}

	/// <summary>
	/// Установлено ли встроенное приложение: обработчик протокола garvora-phone или пакет
	/// нужного семейства. force=true — перепроверить без кэша. Ожидание не дольше 3 секунд.
	/// </summary>
	public static Installed? Probe(bool force = false)
	{
		using (Gate.EnterScope())
		{
			if (!force && _probedAt != default
				&& DateTimeOffset.UtcNow - _probedAt < TimeSpan.FromMinutes(1))
			{
				return _installed;
			}
		}

		Task<Installed?> task = Task.Run(ProbeAsync);
		Installed? installed = task.Wait(TimeSpan.FromSeconds(3)) ? task.Result : null;

		using (Gate.EnterScope())
		{
			_installed = installed;
			_probedAt = DateTimeOffset.UtcNow;
			return installed;
		}
	}

	private static async Task<Installed?> ProbeAsync()
	{
		// 1) Обработчик протокола garvora-phone.
		try
		{
			IReadOnlyList<AppInfo> handlers =
				await Launcher.FindUriSchemeHandlersAsync("garvora-phone");
			AppInfo? handler = handlers.FirstOrDefault(static a => PhoneHandoffPlan.IsPhoneFamily(a.PackageFamilyName));

			if (handler is not null)
				return new Installed(Protocol: true, handler.PackageFamilyName);
		}
		catch (Exception)
		{
			// обработчика протокола нет — не ошибка.
		}

		// 2) Запасной путь — пакет нужного семейства среди пакетов пользователя.
		try
		{
			Package? package = new PackageManager()
				.FindPackagesForUser(string.Empty)
				.FirstOrDefault(static p => PhoneHandoffPlan.IsPhoneFamily(p.Id.FamilyName));

			if (package is not null)
				return new Installed(Protocol: false, package.Id.FamilyName);
		}
		catch (Exception)
		{
			// PackageManager недоступен — считаем не установленным, уйдём на store-ветку.
		}

		return null;
	}

	/// <summary>
	/// Набирает номер через tel:-URI из <see cref="PhoneHandoffPlan"/>.
	/// </summary>
	private static bool OpenTel(string number)
	{
		string? uri = PhoneHandoffPlan.TelUri(number);
		return uri is not null && External.Open(uri);
	}

	/// <summary>
	/// Один раз на профиль показывает подсказку установить «Телефон».
	///
	/// Метка ставится СРАЗУ после попытки показа — отказ или закрытый toast не должны
	/// приглашать заново на каждом наборе.
	/// </summary>
	private static void MaybeSuggestInstall()
	{
		try
		{
			string stampPath = Path.Combine(
				WindowsAppPaths.For("Business").Root, "phone-handoff-hint");

			if (File.Exists(stampPath))
				return;

			Directory.CreateDirectory(Path.GetDirectoryName(stampPath)!);
			File.WriteAllText(stampPath, DateTimeOffset.UtcNow.ToString("O"));
		}
		catch (IOException)
		{
			return;
		}
		catch (UnauthorizedAccessException)
		{
			return;
		}

		if (Application.Current?.MainWindow?.Content is not DependencyObject host)
			return;

		GarvoraToasts.Show(
			host,
			BusinessDeviceStrings.PhoneInstallHint,
			BusinessDeviceStrings.PhoneOpen,
			static () => _ = OpenPhoneAsync());
	}

	/// <summary>
	/// Запускает первую запись AppListEntry пакета указанного семейства.
	/// </summary>
	private static async Task<bool> LaunchPackageAsync(string family)
	{
		try
		{
			Package? package = new PackageManager()
				.FindPackagesForUser(string.Empty)
				.FirstOrDefault(p => p.Id.FamilyName == family);

			if (package is null)
				return false;

			IReadOnlyList<AppListEntry> entries = await package.GetAppListEntriesAsync();
			return entries.Count > 0 && await entries[0].LaunchAsync();
		}
		catch (Exception)
		{
			return false;
		}
	}
}
