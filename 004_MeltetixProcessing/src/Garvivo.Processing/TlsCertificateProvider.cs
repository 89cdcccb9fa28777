/*
 * Supplies one cached client certificate, loaded from a PFX file in the private data directory or,
 * if that fails, generated as a self-signed RSA certificate and saved there first. A one-slot
 * semaphore guards the cached certificate. `RetrieveCertificate` hands a cached certificate
 * straight to the callback when the slot is free; otherwise it queues work that loads or creates
 * the certificate and then calls back. `Initialize` must set the paths before any retrieval and
 * starts that first load itself.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Security.Cryptography.X509Certificates;
using System.Diagnostics;
using Garvivo.Network;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Pkcs;
using System.IO;
using Garvivo.Processing.DebugCode;

namespace Garvivo.Processing;

/// <summary>
/// Loads the TLS certificate for connecting to servers.
/// </summary>
public static class TlsCertificateProvider {
	
	private static readonly TaskFactory TlsWaitTaskFactory = new TaskFactory(new OrderedTaskScheduler());
	private static readonly Semaphore CertLock = new Semaphore(1, 1);

	private static string _certDir;

	private static string _pfxPath;

	private static X509Certificate2 _certificate;

	/// <summary>
	/// Initializes the TlsCertificateProvider
	/// </summary>
	public static void Initialize(string privateDataDirectory) {
		_certDir = privateDataDirectory;
		// Plain concatenation, so the directory must end with a separator: "/data/" gives
		// "/data/collaboration.pfx".
		_pfxPath = _certDir + "collaboration.pfx";
		RetrieveCertificate();
	}
	/// <summary>
	/// Retrieves the TLS certificate
	/// </summary>
	public static void RetrieveCertificate(Action<X509Certificate2> callback = null) {
		// Not started yet; fast path.
		if (CertLock.WaitOne(0)) {
			if (_certificate != null) {
				var cert = _certificate;
				CertLock.Release();
				callback?.Invoke(cert);
				return;
			}
	
			CertLock.Release();
		}
		
		// Initialized, but not done.
		TlsWaitTaskFactory.StartNew(() =>
		{
			CertLock.WaitOne();
			X509Certificate2 chosenCertificate = null;
			try {
				if (_certificate == null) {
					LoadOrCreateCertificate();
				}
				chosenCertificate = _certificate;
			} catch {
				DebugBreak.TryBreak();
			} finally {
				CertLock.Release();
			}

			// Called after releasing the semaphore, which is not reentrant, so the callback can
			// call `TryGetCertificate` without blocking itself.
			callback?.Invoke(chosenCertificate);
		});
	}
	/// <summary>
	/// Fastpath evaluation to try to get the certificate if it's already been initialized, or to return null if it hasn't.
	/// </summary>
	public static X509Certificate2 TryGetCertificate() {
		// Blocks while a load or generation holds the slot, then returns null if nothing was
		// loaded.
		CertLock.WaitOne();
		try {
			return _certificate;
		} finally {
			CertLock.Release();
		}
	}
	/// <summary>
	/// A missing, corrupt or wrongly protected file returns false and leaves `_certificate` as it
	/// was.
	/// </summary>
	private static bool TryLoadCertificate() {
		try {
			var storageFlags = X509KeyStorageFlags.UserKeySet | X509KeyStorageFlags.Exportable;
			_certificate = new X509Certificate2(_pfxPath, "garvivo", storageFlags);
			return true;
		} catch {
			return false;
		}
	}
	private static void LoadOrCreateCertificate() {
		var stopwatch = new Stopwatch();
		stopwatch.Reset();
		stopwatch.Start();
		
		if (!TryLoadCertificate()) {
			GenerateCertificate(_pfxPath);
			var msLoad = stopwatch.ElapsedMilliseconds;
			Console.Out.WriteLine($"Generated TLS certificate in {msLoad}ms.");
			// The result is not checked; if this load also fails, `_certificate` stays null.
			TryLoadCertificate();
		}
	}
	
	private static void GenerateCertificate(string pfxPath) {
		var random = new SecureRandom();
		
		// Generate the RSA key
		var kpGenerator = new RsaKeyPairGenerator();
		kpGenerator.Init(new KeyGenerationParameters(random, 2048));
		var keypair = kpGenerator.GenerateKeyPair();
		
		// Generate the root
		var certificateGenerator = new X509V3CertificateGenerator();
		var dn = new X509Name("CN=Client.Garvivo");
		// The serial is a positive 120-bit probable prime.
		var serial = BigInteger.ProbablePrime(120, new SecureRandom());
		certificateGenerator.SetSerialNumber(serial);
		certificateGenerator.SetIssuerDN(dn);
		certificateGenerator.SetSubjectDN(dn);
		certificateGenerator.SetPublicKey(keypair.Public);
		certificateGenerator.SetNotBefore(DateTime.Today);
		// Valid from midnight today for a thousand years.
		certificateGenerator.SetNotAfter(DateTime.Today.AddYears(1000));
		certificateGenerator.SetSignatureAlgorithm("SHA1WITHRSA");
		
		// Self-sign.
		var gns = new GeneralNames(new GeneralName(dn));
		// Issuer and subject are the same, so the authority key identifier uses this certificate's
		// own public key, name and serial.
		var aki = new AuthorityKeyIdentifier(SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(keypair.Public), gns, serial);
		certificateGenerator.AddExtension(X509Extensions.AuthorityKeyIdentifier, false, aki);
		
		// Generate cert.
		var cert = certificateGenerator.Generate(keypair.Private);
		
		// Write.
		CreatePfxFile(pfxPath, "garvivo", cert, keypair.Private);
	}
	
	private static void CreatePfxFile(string path, string password, Org.BouncyCastle.X509.X509Certificate certificate, AsymmetricKeyParameter privateKey) {
		var certEntry = new X509CertificateEntry(certificate);

		var stBuild = new Pkcs12StoreBuilder();
		// DER output, together with the definite-length conversion below, keeps the whole PKCS#12
		// file in definite-length encoding.
		stBuild.SetUseDerEncoding(true);
		var store = stBuild.Build();
		// The private key is stored with a chain made of this single certificate.
		store.SetKeyEntry("garvivo", new AsymmetricKeyEntry(privateKey), [certEntry]);

		byte[] storeBytes = null;
		
		using (var stream = new MemoryStream()) {
			store.Save(stream, password.ToCharArray(), new SecureRandom());
			storeBytes = stream.ToArray();
		}

		var convertedCert = Pkcs12Utilities.ConvertToDefiniteLength(storeBytes);
		File.WriteAllBytes(path, convertedCert);
	}
}
