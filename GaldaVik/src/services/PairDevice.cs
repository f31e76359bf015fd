using System;
using System.Text;
using GaldaVik.plist;
using GaldaVik.protocol.messages;

namespace GaldaVik.services;

public static class PairDevice
{
    private static readonly NLog.Logger log = NLog.LogManager.GetLogger("asam-pair");

    /// <summary>
    /// Pairs this host with the device over lockdown and saves the pair record with the
    /// multiplexer. A supervised device's challenge is answered signed by the certificate that the
    /// thumbprint names. Callers pair from inside catch blocks, so a failure is logged, not thrown.
    /// </summary>
    public static bool Pair(string serialNumber, string thumbprint)
    {
        try
        {
            using var stream = StreamHelper.ConnectMux();
            var device = MuxCommands.FindDevice(stream, serialNumber) ?? throw new ServiceException(Status.NoDevice, $"device [{serialNumber}] not found.");
            // Read before ConnectLockDown, while the stream still speaks the multiplexer protocol.
            var buid = stream.SendReceive<ReadBUIDResponse>(new ReadBUIDRequest()).BUID;
            MuxCommands.ConnectLockDown(stream, device);

            var publicKey = stream.SendReceive<GetValueResponse>(new GetValueRequest { Key = "DevicePublicKey" });
            // The key arrives as data and is passed on as text.
            var certificates = CryptoUtil.Certificates.CreatePairingCertificates(Encoding.UTF8.GetString(publicKey.Value));
            // The private keys stay unset here, and null properties are not serialized, so they
            // are never sent to the device.
            var record = new PairRecordData
            {
                DeviceCertificate = CryptoUtil.Certificates.PemToBytes(certificates.DeviceCert),
                HostCertificate = CryptoUtil.Certificates.PemToBytes(certificates.HostCert),
                RootCertificate = CryptoUtil.Certificates.PemToBytes(certificates.RootCert),
                HostID = Guid.NewGuid().ToString().ToUpperInvariant(),
                SystemBUID = buid
            };
            var request = new PairRequest { PairRecord = record };
            var response = stream.SendReceive<PairResponse>(request);
            if (response.Error == "MCChallengeRequired")
            {
                var supervisor = CryptoUtil.GetCertificateFromCertStore(thumbprint);
                // The same request is sent again with the signed challenge, keeping the record and
                // HostID unchanged.
                request.PairingOptions.ChallengeResponse = CryptoUtil.SignDataPkcs7(response.ExtendedResponse.PairingChallenge, supervisor);
                response = stream.SendReceive<PairResponse>(request);
            }
            if (response.Error != null)
            {
                log.Warn("Pair {} refused by the device: {}", serialNumber, response.Error);
                return false;
            }

            // The saved record needs the escrow bag and both private keys. Later sessions and TLS
            // read them back from the multiplexer.
            record.EscrowBag = response.EscrowBag;
            record.HostPrivateKey = CryptoUtil.Certificates.PemToBytes(certificates.HostPrivateKey);
            record.RootPrivateKey = CryptoUtil.Certificates.PemToBytes(certificates.RootPrivateKey);
            // Saved over a new connection, because the first one now carries lockdown traffic.
            using var mux = StreamHelper.ConnectMux();
            mux.SendReceive<string>(new SavePairRecordRequest
            {
                PairRecordID = device.Properties.SerialNumber,
                PairRecordData = Encoding.UTF8.GetBytes(PlistParser.ToXml(record)),
                DeviceID = device.DeviceID
            });
            log.Info("Pair {} paired, host {}", serialNumber, record.HostID);
            return true;
        }
        catch (Exception ex)
        {
            log.Warn(ex, "Pair {} failed", serialNumber);
            return false;
        }
    }
}
