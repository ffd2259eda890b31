/*
 * Gathers this computer's inventory, packs update packages into a ZIP that carries the inventory,
 * and pulls single packages back out with their checksums checked. Inventory.Scan reads the
 * version through ntdll, the processor type through kernel32, Office from the registry and
 * installed update numbers from WMI. UpdateArchive.Build takes that inventory and a list of
 * package paths and writes an Open Packaging Conventions archive: each package goes under its
 * SHA-256 hash, beside a text manifest. Read checks the manifest header and lists the packages as
 * ArchiveItem objects. CopyVerified then uses those objects to reopen the archive and extract one
 * package. Every user-facing message and error text comes from Localization.Get.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Packaging;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace MelleRo
{
	/// <summary>
	/// User-interface strings for the languages in Codes, looked up by a position that is the same
	/// in every language.
	/// </summary>
	static class Localization
	{
		/// <summary>
		/// Order of the language choices. Each code here needs a matching key in Strings.
		/// </summary>
		internal static readonly string[] Codes = { "ru", "en", "de", "fr", "sv", "it", "es" };
		/// <summary>
		/// Mutable, so the interface language can be changed while the program runs. It starts as
		/// the two-letter code of the current UI culture, for example "de".
		/// </summary>
		internal static string Current = System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;

		/// <summary>
		/// Each array must keep the same length and order as the others, because Get and every
		/// caller pick a message by its position alone. Index 17, for example, is the "KB list is
		/// unavailable" message in every language.
		/// </summary>
		static readonly Dictionary<string, string[]> Strings =
			new Dictionary<string, string[]>
		{
			{ "ru", new[] { "Сканировать ПК", "Открыть каталог Microsoft", "Добавить пакеты", "Создать ZIP", "Открыть ZIP", "Запустить выбранный пакет", "С этого ПК", "Пакеты для нового архива", "Пакеты из открытого архива", "Выберите KB в списке.", "Сканирование…", "ZIP сохранён. Пакетов: ", "Архив открыт. Пакетов: ", "Выберите один пакет справа.", "Закройте приложения и проверьте, подходит ли пакет этому ПК. Штатный установщик может отказать или запросить перезагрузку.\n\nЗапустить: ", "Office не найден в проверенных разделах реестра.", "Windows KB (QFE): ", "Список KB недоступен.", "Работа выполняется…", "Отменено.", "Установщик завершился успешно.", "Установщик запросил перезагрузку.", "Пакет уже установлен или неприменим.", "Код завершения установщика: ", "Проверка ПК и обновлений", "Язык интерфейса", "Неподдерживаемый пакет: ", "Архив MelleRo не распознан или не содержит пакетов.", "Контрольная сумма пакета не совпадает.", "Пакет больше 12 ГБ.", "На Windows XP формат MSU не поддерживается.", "На этом ПК не обнаружен Office с установкой MSI. Для Click-to-Run используйте Office Deployment Tool.", "Разрядность пакета не совпадает с Windows на этом ПК.", "Подпись Microsoft не удалось проверить. Пакет не запущен.", "Не удалось запустить штатный установщик.", "Выберите скачанные пакеты MSU, MSP или подписанные EXE с номером KB.", "Уберите выбранный пакет", "Сканирование ПК показывает данные этого компьютера. Сохраните скачанные пакеты в ZIP и откройте его на другом ПК. Установка запускается по одному пакету.", "Применимость проверяет установщик Microsoft.", "Версия Windows не соответствует имени пакета.", "Сохранить список KB", "Номеров KB сохранено: " } },
			{ "en", new[] { "Scan this PC", "Open Microsoft Catalog", "Add packages", "Create ZIP", "Open ZIP", "Run selected package", "This PC", "Packages for a new archive", "Packages in the open archive", "Select a KB in the list.", "Scanning…", "ZIP saved. Packages: ", "Archive opened. Packages: ", "Select one package on the right.", "Close other applications and check that this package is intended for this PC. Microsoft setup may reject it or request a restart.\n\nRun: ", "Office was not found in the registry locations checked.", "Windows KBs (QFE): ", "The KB list is unavailable.", "Working…", "Cancelled.", "The installer completed successfully.", "The installer requested a restart.", "The package is already installed or does not apply.", "Installer exit code: ", "PC and update inventory", "Interface language", "Unsupported package: ", "The MelleRo archive is invalid or contains no packages.", "The package checksum does not match.", "The package exceeds 12 GB.", "Windows XP does not support MSU.", "No MSI-based Office was detected on this PC. For Click-to-Run, use the Office Deployment Tool.", "The package architecture differs from this PC.", "The Microsoft signature could not be verified. The package was not run.", "The Microsoft installer could not be started.", "Choose downloaded MSU, MSP or signed KB-numbered EXE packages.", "Remove selected package", "Scan shows the details of this PC. Put downloaded packages in a ZIP and open it on another PC. Run one package at a time.", "Microsoft setup checks applicability.", "The Windows version differs from the package filename.", "Save KB list", "KB numbers saved: " } },
			{ "de", new[] { "Diesen PC prüfen", "Microsoft-Katalog öffnen", "Pakete hinzufügen", "ZIP erstellen", "ZIP öffnen", "Ausgewähltes Paket starten", "Dieser PC", "Pakete für ein neues Archiv", "Pakete im geöffneten Archiv", "Wählen Sie einen KB-Eintrag.", "Prüfung läuft…", "ZIP gespeichert. Pakete: ", "Archiv geöffnet. Pakete: ", "Wählen Sie rechts ein Paket.", "Schließen Sie andere Anwendungen und prüfen Sie, ob das Paket zu diesem PC passt. Microsoft Setup kann es ablehnen oder einen Neustart verlangen.\n\nStarten: ", "Office wurde in den geprüften Registrierungsbereichen nicht gefunden.", "Windows-KBs (QFE): ", "KB-Liste nicht verfügbar.", "Wird verarbeitet…", "Abgebrochen.", "Installation erfolgreich abgeschlossen.", "Das Installationsprogramm fordert einen Neustart.", "Das Paket ist bereits installiert oder nicht anwendbar.", "Rückgabecode: ", "PC- und Update-Übersicht", "Oberflächensprache", "Nicht unterstütztes Paket: ", "Das MelleRo-Archiv ist ungültig oder enthält keine Pakete.", "Die Prüfsumme stimmt nicht überein.", "Das Paket ist größer als 12 GB.", "Windows XP unterstützt MSU nicht.", "Kein Office mit MSI gefunden. Für Click-to-Run verwenden Sie das Office Deployment Tool.", "Paket- und Windows-Architektur stimmen nicht überein.", "Die Microsoft-Signatur konnte nicht überprüft werden. Das Paket wurde nicht gestartet.", "Microsoft Setup konnte nicht gestartet werden.", "Wählen Sie heruntergeladene MSU-, MSP- oder signierte EXE-Dateien mit KB-Nummer.", "Ausgewähltes Paket entfernen", "Prüfen Sie diesen PC, speichern Sie heruntergeladene Pakete im ZIP und öffnen Sie es auf dem Ziel-PC. Starten Sie jeweils ein Paket.", "Microsoft Setup prüft die Anwendbarkeit.", "Die Windows-Version passt nicht zum Dateinamen des Pakets.", "KB-Liste speichern", "Gespeicherte KB-Nummern: " } },
			{ "fr", new[] { "Analyser ce PC", "Ouvrir le catalogue Microsoft", "Ajouter des packages", "Créer le ZIP", "Ouvrir le ZIP", "Lancer le package sélectionné", "Ce PC", "Packages à archiver", "Packages de l’archive ouverte", "Sélectionnez un numéro KB.", "Analyse…", "ZIP enregistré. Packages : ", "Archive ouverte. Packages : ", "Choisissez un package à droite.", "Fermez les applications et assurez-vous que le package convient à ce PC. Le programme Microsoft peut le refuser ou demander un redémarrage.\n\nLancer : ", "Office est absent des emplacements du Registre vérifiés.", "KB Windows (QFE) : ", "Liste KB indisponible.", "Traitement en cours…", "Annulé.", "Le programme d’installation a terminé avec succès.", "Le programme d’installation a demandé un redémarrage.", "Le package est déjà installé ou non applicable.", "Code de sortie : ", "Inventaire du PC et des mises à jour", "Langue de l’interface", "Package non pris en charge : ", "Archive MelleRo invalide ou vide.", "La somme de contrôle du package ne correspond pas.", "Le package dépasse 12 Go.", "Windows XP ne prend pas en charge les MSU.", "Aucun Office MSI détecté. Pour Click-to-Run, utilisez Office Deployment Tool.", "L’architecture du package diffère de celle du PC.", "La signature Microsoft n’a pas pu être vérifiée. Le package n’a pas été lancé.", "Impossible de démarrer le programme Microsoft.", "Choisissez des packages MSU, MSP ou EXE signés avec numéro KB.", "Retirer le package sélectionné", "L’analyse décrit ce PC. Enregistrez les packages téléchargés dans un ZIP et ouvrez-le sur le PC cible. Lancez un package à la fois.", "Le programme Microsoft vérifie l’applicabilité.", "La version de Windows diffère de celle indiquée dans le nom du package.", "Enregistrer les KB", "Numéros KB enregistrés : " } },
			{ "sv", new[] { "Sök på den här datorn", "Öppna Microsofts katalog", "Lägg till paket", "Skapa ZIP", "Öppna ZIP", "Kör valt paket", "Den här datorn", "Paket för nytt arkiv", "Paket i öppet arkiv", "Välj ett KB-nummer.", "Söker…", "ZIP sparad. Paket: ", "Arkiv öppnat. Paket: ", "Välj ett paket till höger.", "Stäng andra program och kontrollera att paketet passar datorn. Microsofts installerare kan avvisa paketet eller begära omstart.\n\nKör: ", "Office hittades inte i kontrollerade registernycklar.", "Windows-KB (QFE): ", "KB-listan är inte tillgänglig.", "Bearbetar…", "Avbrutet.", "Installationen lyckades.", "Installeraren begärde omstart.", "Paketet är redan installerat eller gäller inte.", "Slutkod från installeraren: ", "Dator- och uppdateringsinventering", "Gränssnittsspråk", "Paketet stöds inte: ", "MelleRo-arkivet är ogiltigt eller tomt.", "Paketets kontrollsumma stämmer inte.", "Paketet är större än 12 GB.", "Windows XP stöder inte MSU.", "MSI-baserad Office hittades inte. Använd Office Deployment Tool för Click-to-Run.", "Paketets arkitektur skiljer sig från datorns.", "Microsoft-signaturen kunde inte verifieras. Paketet kördes inte.", "Microsofts installerare kunde inte startas.", "Välj hämtade MSU-, MSP- eller signerade EXE-paket med KB-nummer.", "Ta bort valt paket", "Sökningen visar den här datorn. Spara hämtade paket i en ZIP och öppna den på måldatorn. Kör ett paket i taget.", "Microsofts installerare kontrollerar att paketet passar.", "Windows-versionen skiljer sig från den i paketnamnet.", "Spara KB-lista", "Sparade KB-nummer: " } },
			{ "it", new[] { "Analizza questo PC", "Apri Catalogo Microsoft", "Aggiungi pacchetti", "Crea ZIP", "Apri ZIP", "Esegui il pacchetto selezionato", "Questo PC", "Pacchetti per un nuovo archivio", "Pacchetti nell’archivio aperto", "Seleziona un numero KB.", "Analisi…", "ZIP salvato. Pacchetti: ", "Archivio aperto. Pacchetti: ", "Seleziona un pacchetto a destra.", "Chiudi le altre applicazioni e verifica che il pacchetto sia adatto a questo PC. Il programma Microsoft può rifiutarlo o richiedere il riavvio.\n\nEseguire: ", "Office non è stato trovato nelle chiavi controllate.", "KB Windows (QFE): ", "Elenco KB non disponibile.", "Elaborazione…", "Annullato.", "Installazione completata.", "Il programma di installazione ha richiesto il riavvio.", "Il pacchetto è già installato o non applicabile.", "Codice di uscita: ", "Inventario del PC e degli aggiornamenti", "Lingua dell’interfaccia", "Pacchetto non supportato: ", "L’archivio MelleRo non è valido o è vuoto.", "La somma di controllo del pacchetto non corrisponde.", "Il pacchetto supera 12 GB.", "Windows XP non supporta MSU.", "Office MSI non rilevato. Per Click-to-Run usa Office Deployment Tool.", "L’architettura del pacchetto è diversa da quella del PC.", "Impossibile verificare la firma Microsoft. Il pacchetto non è stato eseguito.", "Impossibile avviare il programma Microsoft.", "Scegli MSU, MSP o EXE firmati con numero KB.", "Rimuovi pacchetto selezionato", "L’analisi mostra questo PC. Salva i pacchetti scaricati in uno ZIP e aprilo sul PC di destinazione. Avvia un pacchetto alla volta.", "Il programma Microsoft verifica l’applicabilità.", "La versione di Windows non corrisponde al nome del pacchetto.", "Salva elenco KB", "Numeri KB salvati: " } },
			{ "es", new[] { "Analizar este PC", "Abrir catálogo de Microsoft", "Añadir paquetes", "Crear ZIP", "Abrir ZIP", "Ejecutar el paquete seleccionado", "Este PC", "Paquetes para un archivo nuevo", "Paquetes del archivo abierto", "Selecciona un número KB.", "Analizando…", "ZIP guardado. Paquetes: ", "Archivo abierto. Paquetes: ", "Selecciona un paquete a la derecha.", "Cierra otras aplicaciones y comprueba que el paquete corresponda a este PC. El instalador de Microsoft puede rechazarlo o pedir un reinicio.\n\nEjecutar: ", "Office no se encontró en las ubicaciones del registro comprobadas.", "KB de Windows (QFE): ", "No está disponible la lista KB.", "Procesando…", "Cancelado.", "El instalador terminó correctamente.", "El instalador solicitó un reinicio.", "El paquete ya está instalado o no es aplicable.", "Código de salida: ", "Inventario del equipo y de actualizaciones", "Idioma de la interfaz", "Paquete no admitido: ", "El archivo MelleRo es inválido o está vacío.", "La suma de comprobación del paquete no coincide.", "El paquete supera 12 GB.", "Windows XP no admite MSU.", "No se detectó Office MSI. Para Click-to-Run usa Office Deployment Tool.", "La arquitectura del paquete es distinta a la del PC.", "No se pudo verificar la firma de Microsoft. El paquete no se ejecutó.", "No se pudo iniciar el instalador de Microsoft.", "Elige archivos MSU, MSP o EXE firmados con número KB.", "Quitar paquete seleccionado", "El análisis describe este PC. Guarda los paquetes descargados en un ZIP y ábrelo en el PC de destino. Ejecuta un paquete cada vez.", "El instalador de Microsoft comprueba la aplicabilidad.", "La versión de Windows difiere de lo indicado en el nombre del paquete.", "Guardar lista de KB", "Números KB guardados: " } }
		};

		internal static string Get(int i)
		{
			string[] texts;
			// An unknown culture such as "pt" falls back to the English array. An index past the
			// end of the array throws IndexOutOfRangeException.
			return (Strings.TryGetValue(Current, out texts) ? texts : Strings["en"])[i];
		}
	}

	/// <summary>
	/// Read-only snapshot of one computer, created only by Scan, and later printed by Summary and
	/// written into the archive manifest by UpdateArchive.Build.
	/// </summary>
	sealed class Inventory
	{
		/// <summary>
		/// Sequential Unicode layout that RtlGetVersion fills in. Size has to be set to the
		/// marshalled size of the struct before the call, and ServicePack is a fixed buffer of 128
		/// characters.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		struct NativeVersion
		{
			internal uint Size, Major, Minor, Build, Platform;
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] internal string ServicePack;
			internal ushort ServicePackMajor, ServicePackMinor, SuiteMask;
			internal byte ProductType, Reserved;
		}

		/// <summary>
		/// Returns zero on success. Scan treats any other result as a failure.
		/// </summary>
		[DllImport("ntdll.dll")]
		static extern int RtlGetVersion(ref NativeVersion version);

		/// <summary>
		/// Fills a caller-supplied buffer. NativeArchitecture passes unmanaged memory and reads
		/// only its first 16-bit field.
		/// </summary>
		[DllImport("kernel32.dll")]
		static extern void GetNativeSystemInfo(IntPtr info);

		/// <summary>
		/// Windows and Architecture are display strings. Office holds one line per detected Office
		/// entry, joined with CRLF, or is empty when nothing was found.
		/// </summary>
		internal readonly string Windows, Architecture, Office;
		/// <summary>
		/// Distinct update numbers, upper-cased and sorted in ordinal order, for example
		/// "KB5034441".
		/// </summary>
		internal readonly string[] Kbs;
		/// <summary>
		/// False when the WMI query was refused or failed. Kbs is then empty and Summary shows the
		/// unavailable message instead of a count.
		/// </summary>
		internal readonly bool KbAvailable;
		internal readonly Version OsVersion;
		/// <summary>
		/// True when at least one Windows Installer Office product, other than an update, was
		/// listed under Uninstall in any registry view that was checked.
		/// </summary>
		internal readonly bool MsiOffice;

		/// <summary>
		/// Private, so an instance always comes from Scan with every field set.
		/// </summary>
		Inventory(string windows, string architecture, string office, string[] kbs, bool known, Version os, bool msi)
		{
			Windows = windows;
			Architecture = architecture;
			Office = office;
			Kbs = kbs;
			KbAvailable = known;
			OsVersion = os;
			MsiOffice = msi;
		}

		static string NativeArchitecture()
		{
			// The buffer is freed in the finally block, even if the native call or the read
			// throws.
			IntPtr info = Marshal.AllocHGlobal(64);
			try
			{
				GetNativeSystemInfo(info);
				// Maps the first 16-bit field of the filled buffer to a label. Any value not
				// listed becomes "unknown".
				switch(Marshal.ReadInt16(info))
				{
					case 0: return "x86";
					case 9: return "x64";
					case 12: return "arm64";
					default: return "unknown";
				}
			}
			finally { Marshal.FreeHGlobal(info); }
		}

		/// <summary>
		/// Each part of the inventory is built in turn: OS version and architecture, then the
		/// product name, then Office, then installed updates. A registry key that is missing yields
		/// fallback text and never an error. A WMI failure clears KbAvailable, but other exceptions
		/// still propagate.
		/// </summary>
		internal static Inventory Scan()
		{
			NativeVersion native = new NativeVersion { Size = (uint)Marshal.SizeOf(typeof(NativeVersion)) };
			if(RtlGetVersion(ref native) != 0) throw new IOException(Localization.Get(17));
			// Only major, minor and build are kept, for example 10.0.22631.
			Version os = new Version((int)native.Major, (int)native.Minor, (int)native.Build);
			string architecture = NativeArchitecture();
			string windows, product;
			using(RegistryKey current = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
			{
				product = current == null ? "Windows" : Convert.ToString(current.GetValue("ProductName", "Windows"));
				// Builds from 22000 onward can still report a "Windows 10" product name, so the
				// first ten characters are swapped and the rest is kept: "Windows 10 Pro" becomes
				// "Windows 11 Pro".
				if(os.Build >= 22000 && product.StartsWith("Windows 10", StringComparison.OrdinalIgnoreCase))
					product = "Windows 11" + product.Substring(10);
				string display = current == null ? "" : Convert.ToString(current.GetValue("DisplayVersion", ""));
				// Example result: "Windows 11 Pro 23H2 · 10.0.22631 · ". The trailing part stays
				// empty when the service pack string is empty.
				windows = (product + " " + display).Trim() + " · " + os + " · " + (native.ServicePack ?? "");
			}

			HashSet<string> software = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
			bool msi = false;
			// On a 64-bit OS both registry views are read, so 32-bit and 64-bit Office installs
			// are both found. A 32-bit OS has only the one view.
			RegistryView[] views = Environment.Is64BitOperatingSystem
				? new[] { RegistryView.Registry64, RegistryView.Registry32 }
				: new[] { RegistryView.Registry32 };
			foreach(RegistryView view in views)
			{
				using(RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
				{
					// A Click-to-Run configuration adds one line. It never sets msi, so a
					// Click-to-Run-only machine reports MsiOffice as false.
					using(RegistryKey c2r = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Office\ClickToRun\Configuration"))
						if(c2r != null)
							software.Add("Click-to-Run: " + Convert.ToString(c2r.GetValue("ProductReleaseIds")) + " · "
								+ Convert.ToString(c2r.GetValue("VersionToReport")) + " · " + Convert.ToString(c2r.GetValue("Platform")));

					using(RegistryKey uninstall = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall"))
						if(uninstall != null) foreach(string id in uninstall.GetSubKeyNames())
							using(RegistryKey item = uninstall.OpenSubKey(id))
							{
								// Only entries whose WindowsInstaller value is the integer 1
								// count. A missing value defaults to 0 and is skipped.
								if(item == null || !object.Equals(item.GetValue("WindowsInstaller", 0), 1)) continue;
								string displayName = Convert.ToString(item.GetValue("DisplayName", ""));
								// The name must contain "Microsoft Office" and must not contain a
								// whole-word KB number. This keeps the products and skips the
								// update entries that are listed beside them.
								if(displayName.IndexOf("Microsoft Office", StringComparison.OrdinalIgnoreCase) < 0
									|| Regex.IsMatch(displayName, @"\bKB\d+\b", RegexOptions.IgnoreCase))
									continue;
								msi = true;
								software.Add("MSI: " + displayName + " · " + Convert.ToString(item.GetValue("DisplayVersion"))
									+ " · " + (view == RegistryView.Registry64 ? "x64" : "x86"));
							}
				}
			}

			// Case-insensitive set, so the same hotfix reported twice, or with a different case,
			// is counted once.
			HashSet<string> kbs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
			bool known = true;
			try
			{
				using(ManagementObjectSearcher search = new ManagementObjectSearcher(
					"SELECT HotFixID FROM Win32_QuickFixEngineering"))
				using(ManagementObjectCollection list = search.Get())
					foreach(ManagementObject item in list)
						using(item)
						{
							string id = Convert.ToString(item["HotFixID"]);
							// Only IDs of the form KB plus 4 to 9 digits are kept. Other HotFixID
							// values are dropped.
							if(Regex.IsMatch(id, @"^KB\d{4,9}$", RegexOptions.IgnoreCase)) kbs.Add(id.ToUpperInvariant());
						}
			}
			catch(Exception ex)
			{
				// Access or WMI errors only mark the update list as unknown. Any other exception
				// type is rethrown.
				if(ex is ManagementException || ex is UnauthorizedAccessException) known = false;
				else throw;
			}

			// The Office lines are sorted before joining, so the manifest text stays the same
			// between scans of an unchanged machine.
			return new Inventory(windows, architecture, string.Join("\r\n", software.OrderBy(x => x)),
				kbs.OrderBy(x => x).ToArray(), known, os, msi);
		}

		/// <summary>
		/// Three blocks separated by blank lines: the OS and architecture, then the Office lines or
		/// the not-found message, then the update count or the unavailable message.
		/// </summary>
		internal string Summary()
		{
			return Windows + " · " + Architecture + "\r\n\r\n" + (Office.Length == 0 ? Localization.Get(15) : Office)
				+ "\r\n\r\n" + (KbAvailable ? Localization.Get(16) + Kbs.Length : Localization.Get(17));
		}
	}

	/// <summary>
	/// One package inside an archive. Path is the archive file, not the package, and CopyVerified
	/// reopens it from there.
	/// </summary>
	sealed class ArchiveItem
	{
		internal readonly string Name, Hash, Path;
		internal ArchiveItem(string name, string hash, string path) { Name = name; Hash = hash; Path = path; }
		/// <summary>
		/// List controls show the package file name.
		/// </summary>
		public override string ToString() { return Name; }
	}

	/// <summary>
	/// Writes and reads the package archive. Every package part lives at
	/// /packages/{sha256}/{escaped name}, and the manifest part /inventory.txt must begin with the
	/// MELLERO-1 line.
	/// </summary>
	static class UpdateArchive
	{
		/// <summary>
		/// 12 GiB, which is 12,884,901,888 bytes. It applies to each package while hashing and
		/// copying, not to the archive as a whole.
		/// </summary>
		const long MaximumPackage = 12L * 1024 * 1024 * 1024;
		static readonly Uri Manifest = PackUriHelper.CreatePartUri(new Uri("inventory.txt", UriKind.Relative));

		/// <summary>
		/// Accepts .msu and .msp files by extension alone. An .exe file also needs a KB number
		/// bounded by the start of the name or a dash or underscore before it, and by a dash,
		/// underscore, dot or the end of the name after it.
		/// </summary>
		internal static bool IsPackage(string name)
		{
			string extension = Path.GetExtension(name).ToLowerInvariant();
			// "tool-KB1234567-x64.exe" passes. "toolKB1234567.exe" fails because a letter comes
			// right before KB.
			return extension == ".msu" || extension == ".msp" || (extension == ".exe"
				&& Regex.IsMatch(name, @"(?:^|[-_])KB\d{4,9}(?:[-_.]|$)", RegexOptions.IgnoreCase));
		}

		/// <summary>
		/// Used both when building and when reading, so only names that can be written as a plain
		/// file are ever packed or extracted.
		/// </summary>
		static bool SafeName(string name)
		{
			// Rejects paths, empty names or names over 160 characters, invalid characters, leading
			// or trailing spaces, a final dot, and reserved device names followed by an extension,
			// such as "CON.msu".
			return name.Length > 0 && name.Length <= 160 && name == Path.GetFileName(name)
				&& name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0 && name.Trim() == name && !name.EndsWith(".")
				&& !Regex.IsMatch(name, @"^(CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])\.", RegexOptions.IgnoreCase);
		}

		/// <summary>
		/// The name is percent-escaped, and Read reverses this with UnescapeDataString. Build and
		/// CopyVerified must produce the same URI for a given hash and name.
		/// </summary>
		static Uri Part(string hash, string name)
		{
			return PackUriHelper.CreatePartUri(new Uri("/packages/" + hash + "/"
				+ Uri.EscapeDataString(name), UriKind.Relative));
		}

		/// <summary>
		/// Streams the input in 128 KiB chunks while hashing it with SHA-256, and copies each chunk
		/// to output when output is not null. It returns 64 lowercase hex characters, the same form
		/// the Read regex expects.
		/// </summary>
		static string Transfer(Stream input, Stream output, long maximum)
		{
			using(SHA256 sha = SHA256.Create())
			{
				byte[] buffer = new byte[1 << 17];
				int length;
				long total = 0;
				while((length = input.Read(buffer, 0, buffer.Length)) > 0)
				{
					total += length;
					// The running total is checked before the chunk is hashed or written. Going
					// past the limit throws mid-stream, so the output may already be partly
					// written.
					if(total > maximum) throw new IOException(Localization.Get(29));
					sha.TransformBlock(buffer, 0, length, buffer, 0);
					if(output != null) output.Write(buffer, 0, length);
				}
				// Closes the hash with an empty final block, because every chunk was already
				// passed to TransformBlock.
				sha.TransformFinalBlock(buffer, 0, 0);
				return BitConverter.ToString(sha.Hash).Replace("-", "").ToLowerInvariant();
			}
		}

		/// <summary>
		/// Returns the number of distinct packages written. Files with identical content are stored
		/// only once, so this can be lower than the number of paths given.
		/// </summary>
		internal static int Build(string target, IEnumerable<string> paths, Inventory inventory)
		{
			// The temporary file sits in the target's folder, so the final File.Move stays on one
			// volume. The GUID makes a clash with CreateNew unlikely.
			string temp = Path.Combine(Path.GetDirectoryName(target), ".mellero-" + Guid.NewGuid().ToString("N") + ".tmp");
			var hashes = new HashSet<string>(StringComparer.Ordinal);
			try
			{
				using(Package archive = Package.Open(temp,
					FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None))
				{
					foreach(string path in paths)
					{
						string name = Path.GetFileName(path);
						// One unacceptable name stops the whole build, and the finally block
						// removes the partial temporary archive.
						if(!SafeName(name) || !IsPackage(name)) throw new IOException(Localization.Get(26) + name);
						using(FileStream source = File.OpenRead(path))
						{
							// Empty files are refused as unsupported packages.
							if(source.Length <= 0) throw new IOException(Localization.Get(26) + name);
							// The first pass only hashes and checks the size. The hash is needed
							// before writing, because it is part of the part URI.
							string hash = Transfer(source, null, MaximumPackage);
							// Skips a file whose content was already added, even when its name
							// differs.
							if(!hashes.Add(hash)) continue;
							// Rewinds for the second pass, which copies the file and hashes it
							// again. A file that changed between the passes then fails the
							// checksum comparison.
							source.Position = 0;
							PackagePart part = archive.CreatePart(
								Part(hash, name), "application/octet-stream", CompressionOption.NotCompressed);
							// Packages are stored uncompressed, which keeps the part at the
							// source's own size.
							using(Stream output = part.GetStream(FileMode.Create, FileAccess.Write))
								if(Transfer(source, output, MaximumPackage) != hash) throw new IOException(Localization.Get(28));
						}
					}

					// Created after all packages are written, so the manifest is present only when
					// every package was accepted.
					PackagePart meta = archive.CreatePart(Manifest, "text/plain", CompressionOption.Normal);
					// UTF-8 with a byte-order mark. The StreamReader in Read detects the mark, so
					// it is not counted as part of the header.
					using(StreamWriter w = new StreamWriter(meta.GetStream(), new UTF8Encoding(true)) { NewLine = "\r\n" })
					{
						// WriteLine ends the header with CRLF. Read requires exactly these nine
						// characters followed by carriage return and line feed.
						w.WriteLine("MELLERO-1");
						w.WriteLine(inventory.Windows + " · " + inventory.Architecture);
						w.WriteLine(inventory.Office);
						foreach(string kb in inventory.Kbs) w.WriteLine(kb);
					}
				}
				// Runs only after the package is disposed and fully written. File.Move fails if
				// the target already exists, and the temporary file is then removed by the finally
				// block.
				File.Move(temp, target);
				return hashes.Count;
			}
			finally { try { File.Delete(temp); } catch(IOException) { } catch(UnauthorizedAccessException) { } }
		}

		/// <summary>
		/// Lists the packages without extracting or hashing them. Checksums are only checked later,
		/// by CopyVerified.
		/// </summary>
		internal static ArchiveItem[] Read(string path)
		{
			using(Package archive = Package.Open(path, FileMode.Open, FileAccess.Read, FileShare.Read))
			{
				// A ZIP without the manifest part is rejected as not being a valid archive for
				// this tool.
				if(!archive.PartExists(Manifest)) throw new IOException(Localization.Get(27));
				using(StreamReader manifest = new StreamReader(archive.GetPart(Manifest).GetStream()))
				{
					// Reads only the header line. The inventory lines after it are never parsed
					// here.
					char[] buffer = new char["MELLERO-1".Length];
					if(manifest.ReadBlock(buffer, 0, buffer.Length) != buffer.Length || new string(buffer) != "MELLERO-1"
						|| manifest.Read() != 13 || manifest.Read() != 10)
						throw new IOException(Localization.Get(27));
				}
				var items = new List<ArchiveItem>();
				foreach(PackagePart part in archive.GetParts())
				{
					string uri = part.Uri.OriginalString;
					// The manifest is the only part allowed outside /packages.
					if(uri == Manifest.OriginalString) continue;
					// Any other part, such as a nested path or a hash that is not 64 lowercase hex
					// characters, rejects the whole archive rather than being skipped.
					Match match = Regex.Match(uri, @"^/packages/([a-f0-9]{64})/([^/]+)$");
					if(!match.Success) throw new IOException(Localization.Get(27));
					// The name is unescaped before SafeName runs, so escaped path separators or
					// invalid characters are caught.
					string name = Uri.UnescapeDataString(match.Groups[2].Value);
					if(!SafeName(name) || !IsPackage(name)) throw new IOException(Localization.Get(27));
					items.Add(new ArchiveItem(name, match.Groups[1].Value, path));
				}
				// A manifest with no packages counts as invalid.
				if(items.Count == 0) throw new IOException(Localization.Get(27));
				// Sorted by name with the current culture, ignoring case, for display.
				return items.OrderBy(x => x.Name, StringComparer.CurrentCultureIgnoreCase).ToArray();
			}
		}

		/// <summary>
		/// Copies one package out of the archive and rehashes it on the way. A checksum that
		/// differs from the hash in the part URI throws after the copy, and any failure deletes
		/// the copy.
		/// </summary>
		internal static void CopyVerified(ArchiveItem item, string destination)
		{
			// The archive is reopened on each call. Opening the destination with CreateNew makes
			// it throw when the file already exists, so no existing file is overwritten.
			using(Package archive = Package.Open(item.Path, FileMode.Open, FileAccess.Read, FileShare.Read))
			using(Stream input = archive.GetPart(Part(item.Hash, item.Name)).GetStream(FileMode.Open, FileAccess.Read))
			using(FileStream output = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None))
				try { if(Transfer(input, output, MaximumPackage) != item.Hash) throw new IOException(Localization.Get(28)); }
				catch { output.Dispose(); File.Delete(destination); throw; }
		}
	}
}
