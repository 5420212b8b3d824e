/*
 * Carries spawn requests between a client and the host over the game's RPC layer, or runs them
 * directly when the session is local. Tick drives everything. Every five seconds it prunes the
 * server ledger and expires overdue client requests. It then registers handlers on each server
 * peer, or on the client's server connection, where it also repeats the hello handshake. On the
 * server, a hello is answered with a welcome that carries permissions and caps. Each spawn request
 * passes a version check, ledger deduplication and rate limiting, then permission, quantity, level
 * and position checks, and is answered with a result. On the client, a result resolves its pending
 * entry, inventory item deliveries are created locally, an ack goes back, and the outcome is
 * raised through OnOutcome.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using VisualItemSpawner.Spawning;

namespace VisualItemSpawner.Multiplayer
{
    public sealed class VisNetwork : ISpawnTransport
    {
        /// <summary>
        /// Runs item spawns on the host or in local sessions, and creates approved inventory items
        /// on the client.
        /// </summary>
        private readonly LocalSpawnService m_spawnService;
        private readonly CreatureSpawnService m_creatureSpawnService;
        /// <summary>
        /// Server-side record per sender key (see PeerKey) that detects repeated request ids and
        /// enforces the rate window.
        /// </summary>
        private readonly RequestLedger m_ledger;

        /// <summary>
        /// Client-side requests awaiting a server result; entries leave through OnSpawnResult,
        /// Tick's timeout pass, a failed send, or a connection change.
        /// </summary>
        private readonly PendingRequests m_pending = new PendingRequests(10d, 128);
        /// <summary>
        /// Keeps the peer object per uid so RegisterOnServer can tell when the same uid reappears
        /// with a new rpc that needs fresh handlers.
        /// </summary>
        private readonly Dictionary<long, ZNetPeer> m_knownPeers = new Dictionary<long, ZNetPeer>();
        /// <summary>
        /// Sender key cached at registration, so the ledger budget can still be released after the
        /// peer has left the peer list.
        /// </summary>
        private readonly Dictionary<long, string> m_peerKeys = new Dictionary<long, string>();
        private readonly HashSet<long> m_registeredPeers = new HashSet<long>();
        /// <summary>
        /// Reused buffer for CollectTimedOut; cleared after every timeout pass.
        /// </summary>
        private readonly List<PendingRequest> m_timeouts = new List<PendingRequest>(8);
        /// <summary>
        /// Tracks hello retries, the handshake timeout and the compatibility verdict for the
        /// current connection.
        /// </summary>
        private readonly HandshakeState m_handshake = new HandshakeState();
        public double HandshakeRetrySeconds { get; set; } = 2d;
        public double HandshakeTimeoutSeconds { get; set; } = 15d;

        /// <summary>
        /// The server connection whose handlers are registered; a different instance from
        /// GetServerRPC means a new connection.
        /// </summary>
        private ZRpc m_clientRpc;
        /// <summary>
        /// Starts at zero, so the first Tick after five seconds of real time already prunes.
        /// </summary>
        private double m_lastPrune;
        private string m_lastError = "";

        /// <summary>
        /// Admin-configurable restrictions on what a non-admin client may spawn.
        /// Host and single-player sessions always approve their own requests.
        /// </summary>
        public SpawnAccessPolicy AccessPolicy { get; } = new SpawnAccessPolicy();

        /// <summary>Version string written into outgoing messages.</summary>
        public string ModVersion { get; set; } = VisualItemSpawner.ModVersion.Value;

        /// <summary>
        /// The rate-limit and ack-timeout arguments go only to the ledger, together with a fixed
        /// capacity of 512.
        /// </summary>
        public VisNetwork(
            LocalSpawnService spawnService,
            CreatureSpawnService creatureSpawnService,
            int maxRequestsPerWindow = 20,
            double windowSeconds = 5d,
            double ackTimeoutSeconds = 15d)
        {
            m_spawnService = spawnService ?? throw new ArgumentNullException(nameof(spawnService));
            m_creatureSpawnService = creatureSpawnService ?? throw new ArgumentNullException(nameof(creatureSpawnService));
            m_ledger = new RequestLedger(maxRequestsPerWindow, windowSeconds, 512, ackTimeoutSeconds);
        }

        /// <summary>
        /// Raised exactly once per request: for local execution, early refusals, timeouts and
        /// server results alike.
        /// </summary>
        public event Action<SpawnOutcome> OnOutcome;
        /// <summary>
        /// Receives the admin flag after a successful handshake, and false on a version mismatch or
        /// when an established session is reset.
        /// </summary>
        public event Action<bool> OnWelcome;

        /// <summary>
        /// Creature level cap the server reported in its welcome message.
        /// The server always clamps incoming levels itself; this only lets the
        /// UI offer the right upper bound.
        /// </summary>
        public int ServerMaxCreatureLevel { get; private set; }

        /// <summary>
        /// Routed by the composition root; null keeps the transport silent
        /// until logging is wired up.
        /// </summary>
        public Action<string> LogInfo { get; set; }
        public Action<string> LogWarning { get; set; }

        /// <summary>
        /// These server-reported values are set by OnServerWelcome and cleared by ResetSession.
        /// </summary>
        public bool IsServerAvailable { get; private set; }
        public bool IsServerAuthority => ZNet.instance != null && ZNet.instance.IsServer();
        /// <summary>
        /// False for the host and for single-player, which is what makes Send execute locally
        /// instead of sending.
        /// </summary>
        public bool IsClientSession => ZNet.instance != null && !ZNet.instance.IsServer() && !ZNet.IsSinglePlayer;
        public bool HasAdminRights { get; private set; }
        public bool ServerAllowsItems { get; private set; }
        public bool ServerAllowsCreatures { get; private set; }
        public int ServerMaxQuantity { get; private set; }
        public string LastError => m_lastError;
        public int PendingCount => m_pending.Count;

        /// <summary>
        /// Why the active destination/kind cannot be used right now, phrased for
        /// the panel. Empty when the session is local.
        /// </summary>
        public string ItemUnavailableReason => UnavailableReason(ServerAllowsItems, "items");
        public string CreatureUnavailableReason => UnavailableReason(ServerAllowsCreatures, "creatures");

        /// <summary>
        /// Checks run in order: local session, version mismatch, no welcome yet (with a separate
        /// text once the handshake timed out), then the per-kind permission.
        /// </summary>
        private string UnavailableReason(bool allowed, string kind)
        {
            if (!IsClientSession)
            {
                return "";
            }

            if (m_handshake.Incompatible)
            {
                return "Client/server mod versions differ. Install the same release on both.";
            }

            if (!IsServerAvailable)
            {
                return m_handshake.TimedOut
                    ? "Server has not answered. Check the server mod installation and logs; retrying..."
                    : "Connecting to the server's spawn mod...";
            }

            return allowed ? "" : "Server has not granted permission to spawn " + kind + ".";
        }

        /// <summary>
        /// Requests refused before sending never enter the pending set, so they are reported at
        /// once and cannot time out later.
        /// </summary>
        public void Send(SpawnRequest request)
        {
            if (request == null)
            {
                return;
            }

            // Reject obviously unusable choices immediately instead of sending
            // a request the server will refuse anyway.
            if (IsClientSession && (!IsServerAvailable
                || (request.Kind == SpawnKind.Item ? !ServerAllowsItems : !ServerAllowsCreatures)))
            {
                Report(request.RequestId, SpawnResult.Failure(SpawnStatus.PlayerUnavailable, request.Kind == SpawnKind.Item ? ItemUnavailableReason : CreatureUnavailableReason), request);
                return;
            }

            // Works on a clone, so the caller's object is never modified and a generated id stays
            // on the copy.
            SpawnRequest copy = request.Clone();
            if (string.IsNullOrEmpty(copy.RequestId))
                copy.RequestId = Guid.NewGuid().ToString("N");

            if (!SpawnRequestValidator.IsValidRequestId(copy.RequestId))
            {
                Report(copy.RequestId, SpawnResult.Failure(SpawnStatus.SpawnFailed, "bad request id"), copy);
                return;
            }

            if (!IsClientSession)
            {
                Report(copy.RequestId, ExecuteLocally(copy), copy);
                return;
            }

            // Fails when the id is already pending, or when PendingRequests refuses the entry for
            // its own reasons.
            if (!m_pending.TryBegin(ToPending(copy), Now()))
            {
                Report(copy.RequestId, SpawnResult.Failure(SpawnStatus.DuplicateRequest, "already pending"), copy);
                return;
            }

            ZRpc rpc = m_clientRpc ?? ZNet.instance?.GetServerRPC();
            if (rpc == null)
            {
                // The entry is removed on each failed send path, so Tick will not later report a
                // second, timed-out outcome for it.
                m_pending.TryResolve(copy.RequestId, out _);
                Report(copy.RequestId, SpawnResult.Failure(SpawnStatus.PlayerUnavailable, "no server"), copy);
                return;
            }

            try
            {
                LogInfo?.Invoke($"Sending spawn request {copy.RequestId}: {copy.PrefabId} x{copy.Quantity} -> {copy.Destination}.");
                rpc.Invoke(VisProtocol.RpcSpawnRequest, new object[] { VisCodec.EncodeRequest(copy) });
            }
            catch (Exception exception)
            {
                m_pending.TryResolve(copy.RequestId, out _);
                Report(copy.RequestId, SpawnResult.Failure(SpawnStatus.PlayerUnavailable, exception.Message), copy);
            }
        }

        /// <summary>
        /// Creatures receive the player's facing; items receive the local inventory. The position
        /// is 1.5 units in front of the player, or zero when there is no player.
        /// </summary>
        private SpawnResult ExecuteLocally(SpawnRequest request)
        {
            if (request.Kind == SpawnKind.Creature)
            {
                return m_creatureSpawnService.Execute(request, LocalPlayerPosition(), LocalPlayerForward());
            }
            return m_spawnService.Execute(request, LocalPlayerPosition(), LocalInventory());
        }

        /// <summary>
        /// The prune and timeout pass runs only after more than five seconds; role detection and
        /// registration run on every call.
        /// </summary>
        public void Tick()
        {
            double now = Now();
            if (now - m_lastPrune > 5d)
            {
                m_lastPrune = now;
                m_ledger.Prune(now);

                int timedOut = m_pending.CollectTimedOut(now, m_timeouts);
                for (int i = 0; i < timedOut; i++)
                {
                    PendingRequest pending = m_timeouts[i];
                    // The outcome is rebuilt from the pending snapshot, because the caller's
                    // original request object is not kept.
                    Report(pending.RequestId, SpawnResult.Failure(SpawnStatus.TimedOut, "server did not answer"), ToRequest(pending));
                }
                m_timeouts.Clear();
            }

            if (ZNet.instance == null)
            {
                // This runs on every Tick while there is no network; ResetSession raises OnWelcome
                // only when a session had been established.
                ResetSession();
                return;
            }

            if (ZNet.instance.IsServer())
            {
                RegisterOnServer();
                // The host approves its own requests, so it always counts as admin.
                HasAdminRights = true;
                return;
            }

            RegisterOnClient();
        }

        /// <summary>Drop the cached server connection and forget the verdict.</summary>
        public void Shutdown()
        {
            m_pending.ClearPending();
            ResetSession();
            OnOutcome = null;
            OnWelcome = null;
        }

        private void ResetSession()
        {
            // Guard against raising OnWelcome(false) over and over on repeated resets.
            if (m_clientRpc != null || IsServerAvailable || HasAdminRights)
            {
                OnWelcome?.Invoke(false);
            }
            m_handshake.Reset(Now());
            m_clientRpc = null;
            m_knownPeers.Clear();
            m_peerKeys.Clear();
            m_registeredPeers.Clear();
            IsServerAvailable = false;
            HasAdminRights = false;
            ServerAllowsItems = false;
            ServerAllowsCreatures = false;
            ServerMaxQuantity = 0;
            ServerMaxCreatureLevel = 0;
        }

        /// <summary>
        /// Handlers are attached once per rpc instance. Peers that vanish from the list are dropped
        /// from all three maps and their ledger budget is released.
        /// </summary>
        private void RegisterOnServer()
        {
            List<ZNetPeer> peers = ZNet.instance.GetPeers();
            if (peers == null)
            {
                return;
            }

            HashSet<long> live = new HashSet<long>();
            for (int i = 0; i < peers.Count; i++)
            {
                ZNetPeer peer = peers[i];
                if (peer == null || peer.m_rpc == null)
                {
                    continue;
                }

                live.Add(peer.m_uid);

                ZNetPeer existing;
                // Same uid and same rpc means the handlers are already attached; a reconnect under
                // the same uid brings a new rpc and is registered again.
                if (m_knownPeers.TryGetValue(peer.m_uid, out existing) && existing.m_rpc == peer.m_rpc)
                {
                    continue;
                }

                m_registeredPeers.Add(peer.m_uid);
                m_knownPeers[peer.m_uid] = peer;
                m_peerKeys[peer.m_uid] = PeerKey(peer);
                peer.m_rpc.Register<ZPackage>(VisProtocol.RpcClientHello, OnClientHello);
                peer.m_rpc.Register<ZPackage>(VisProtocol.RpcSpawnRequest, OnSpawnRequest);
                peer.m_rpc.Register<ZPackage>(VisProtocol.RpcClientAck, OnClientAck);
            }

            // Removals are collected first, because m_registeredPeers cannot be modified while it
            // is being enumerated.
            List<long> gone = new List<long>();
            foreach (long uid in m_registeredPeers)
            {
                if (!live.Contains(uid))
                {
                    gone.Add(uid);
                    string key;
                    if (m_peerKeys.TryGetValue(uid, out key))
                    {
                        // Release this client's budget when they disconnect so a
                        // reconnect is not rate-limited by their previous sessions.
                        m_ledger.ForgetSender(key);
                    }
                }
            }
            for (int i = 0; i < gone.Count; i++)
            {
                m_registeredPeers.Remove(gone[i]);
                m_knownPeers.Remove(gone[i]);
                m_peerKeys.Remove(gone[i]);
            }
        }

        /// <summary>
        /// A lost connection resets only if one existed. A new connection clears pending requests
        /// without reporting them, resets the session and handshake, and registers the client-side
        /// handlers.
        /// </summary>
        private void RegisterOnClient()
        {
            ZRpc rpc = ZNet.instance.GetServerRPC();
            if (rpc == null)
            {
                if (m_clientRpc != null)
                {
                    ResetSession();
                }
                return;
            }

            if (m_clientRpc != rpc)
            {
                m_pending.ClearPending();
                ResetSession();
                m_clientRpc = rpc;
                m_handshake.Reset(Now());
                rpc.Register<ZPackage>(VisProtocol.RpcServerWelcome, OnServerWelcome);
                rpc.Register<ZPackage>(VisProtocol.RpcSpawnResult, OnSpawnResult);
            }

            // The earlier state is saved, so the warning below fires only on the transition into a
            // timed-out handshake.
            bool wasTimedOut = m_handshake.TimedOut;
            if (m_handshake.ShouldSend(Now(), HandshakeRetrySeconds, HandshakeTimeoutSeconds))
            {
                try
                {
                    LogInfo?.Invoke("Sending spawn-mod handshake to server.");
                    rpc.Invoke(VisProtocol.RpcClientHello, new object[] { VisCodec.EncodeHello(ModVersion) });
                }
                catch (Exception exception)
                {
                    LogHandler("ClientHello", exception);
                }
            }

            if (!wasTimedOut && m_handshake.TimedOut)
            {
                LogWarning?.Invoke(ItemUnavailableReason);
            }
        }

        /// <summary>
        /// Unknown peers and undecodable hellos are ignored. A client with an unsupported version
        /// still gets a welcome, but it is never treated as admin, and the welcome carries this
        /// server's version so the client can detect the mismatch.
        /// </summary>
        private void OnClientHello(ZRpc rpc, ZPackage pkg)
        {
            try
            {
                ZNetPeer peer = FindPeer(rpc);
                VisCodec.HelloMessage hello;
                if (peer == null || !VisCodec.TryDecodeHello(pkg, out hello))
                {
                    return;
                }

                if (!VisProtocol.IsSupportedVersion(hello.Version))
                {
                    LogWarning?.Invoke($"Client {PeerLabel(peer)} uses protocol {hello.Version}; server requires {VisProtocol.Version}.");
                }

                bool senderIsAdmin = VisProtocol.IsSupportedVersion(hello.Version) && IsAdmin(peer);
                bool allowItems = senderIsAdmin || AccessPolicy.AllowNonAdminItems;
                bool allowCreatures = senderIsAdmin || AccessPolicy.AllowNonAdminCreatures;

                // Inventory and ground delivery require both item permission and the destination
                // being enabled on the spawn service.
                bool allowInventory = allowItems && m_spawnService.AllowInventory;
                bool allowGround = allowItems && m_spawnService.AllowGround;

                // Caps are chosen by role through the access policy, with the services' own limits
                // as the base.
                int maxQuantity = AccessPolicy.QuantityCap(senderIsAdmin, m_spawnService.MaxQuantityPerRequest);
                int maxLevel = AccessPolicy.CreatureLevelCap(senderIsAdmin, m_creatureSpawnService.MaxCreatureLevel);

                SendTo(
                    peer,
                    VisProtocol.RpcServerWelcome,
                    VisCodec.EncodeWelcome(ModVersion, senderIsAdmin, allowInventory, allowGround, maxQuantity, maxLevel, allowItems, allowCreatures));
            }
            catch (Exception exception)
            {
                LogHandler(nameof(OnClientHello), exception);
            }
        }

        /// <summary>
        /// Handling order: peer lookup, decode, version check, ledger decision, then
        /// HandleServerSide. Only requests that reach execution are recorded as complete in the
        /// ledger.
        /// </summary>
        private void OnSpawnRequest(ZRpc rpc, ZPackage pkg)
        {
            try
            {
                ZNetPeer peer = FindPeer(rpc);
                if (peer == null)
                {
                    return;
                }

                // The key is taken before decoding, so ledger entries and budgets are tied to the
                // sender's host name or uid, not to anything in the message.
                string key = PeerKey(peer);

                VisCodec.RequestMessage message;
                if (!VisCodec.TryDecodeRequest(pkg, out message))
                {
                    return;
                }

                LogInfo?.Invoke("Spawn request received from " + PeerLabel(peer) + ".");
                double now = Now();

                if (!VisProtocol.IsSupportedVersion(message.Version))
                {
                    LogWarning?.Invoke($"spawn refused: unsupported protocol version '{message.Version}' from {PeerLabel(peer)}");
                    // A version mismatch is answered without a ledger entry, so it uses no rate
                    // budget.
                    SendTo(peer, VisProtocol.RpcSpawnResult,
                        VisCodec.EncodeResult(message.RequestId, SpawnResult.Failure(SpawnStatus.ProtocolMismatch, "server version mismatch"), null));
                    return;
                }

                SpawnRequest approved = FromMessage(message);
                LedgerBeginResult begin = m_ledger.Begin(key, approved.RequestId, now);

                switch (begin.Decision)
                {
                    case LedgerDecision.DuplicateCompleted:
                        // Idempotent retransmit without digging up the world again.
                        SendResult(peer, approved.RequestId, begin.Recorded, approved);
                        return;

                    case LedgerDecision.DuplicateInFlight:
                        LogWarning?.Invoke("spawn refused: duplicate in-flight request " + approved.RequestId + " from " + PeerLabel(peer));
                        SendResult(peer, approved.RequestId,
                            SpawnResult.Failure(SpawnStatus.DuplicateRequest, "request already in progress"), approved);
                        return;

                    case LedgerDecision.RateLimited:
                        LogWarning?.Invoke("spawn refused: rate limit hit for " + PeerLabel(peer));
                        SendResult(peer, approved.RequestId,
                            SpawnResult.Failure(SpawnStatus.RateLimited, "slow down"), approved);
                        return;
                }

                SpawnResult result = HandleServerSide(peer, approved);
                // Recording the result lets a retransmit with the same id get the stored answer
                // through DuplicateCompleted instead of running again.
                m_ledger.Complete(key, approved.RequestId, result, now);
                SendResult(peer, approved.RequestId, result, approved);
            }
            catch (Exception exception)
            {
                LogHandler(nameof(OnSpawnRequest), exception);
            }
        }

        /// <summary>
        /// Unknown peers and undecodable acks are dropped without a reply.
        /// </summary>
        private void OnClientAck(ZRpc rpc, ZPackage pkg)
        {
            try
            {
                ZNetPeer peer = FindPeer(rpc);
                string requestId;
                SpawnResult result;
                if (peer == null || !VisCodec.TryDecodeAck(pkg, out requestId, out result))
                {
                    return;
                }

                SpawnResult applied;
                // Marks the request acknowledged; the server's recorded result stays. The applied
                // value is not used here.
                m_ledger.Acknowledge(PeerKey(peer), requestId, result, Now(), out applied);
            }
            catch (Exception exception)
            {
                LogHandler(nameof(OnClientAck), exception);
            }
        }

        /// <summary>
        /// On a mismatch, the connection is marked incompatible and every permission is withdrawn.
        /// On success, admins get both kinds, while other players take the welcome's item and
        /// creature flags.
        /// </summary>
        private void OnServerWelcome(ZRpc rpc, ZPackage pkg)
        {
            try
            {
                VisCodec.WelcomeMessage welcome;
                if (!VisCodec.TryDecodeWelcome(pkg, out welcome))
                {
                    return;
                }

                if (!VisProtocol.IsSupportedVersion(welcome.Version))
                {
                    LogWarning?.Invoke($"server speaks protocol version {welcome.Version}, this mod speaks {VisProtocol.Version}");
                    m_handshake.Accept(false);
                    IsServerAvailable = false;
                    ServerAllowsItems = ServerAllowsCreatures = false;
                    HasAdminRights = false;
                    m_lastError = "server protocol version mismatch";
                    OnWelcome?.Invoke(false);
                    return;
                }

                m_handshake.Accept(true);
                IsServerAvailable = true;
                m_lastError = "";
                LogInfo?.Invoke($"Server handshake confirmed: mod {welcome.ModVersion}, admin={welcome.SenderIsAdmin}, items={welcome.AllowItems}, creatures={welcome.AllowCreatures}.");
                HasAdminRights = welcome.SenderIsAdmin;
                ServerAllowsItems = welcome.SenderIsAdmin || (welcome.Version >= 4 && welcome.AllowItems);
                ServerAllowsCreatures = welcome.SenderIsAdmin || (welcome.Version >= 4 && welcome.AllowCreatures);
                ServerMaxQuantity = welcome.MaxQuantityPerRequest;
                // A zero or negative level cap leaves the previous value in place instead of
                // overwriting it.
                if (welcome.MaxCreatureLevel > 0)
                {
                    ServerMaxCreatureLevel = welcome.MaxCreatureLevel;
                }
                OnWelcome?.Invoke(welcome.SenderIsAdmin);
            }
            catch (Exception exception)
            {
                LogHandler(nameof(OnServerWelcome), exception);
            }
        }

        /// <summary>
        /// A result for an unknown or already resolved id is dropped, so a repeated result is
        /// neither applied nor reported twice.
        /// </summary>
        private void OnSpawnResult(ZRpc rpc, ZPackage pkg)
        {
            try
            {
                VisCodec.ResultMessage result;
                if (!VisCodec.TryDecodeResult(pkg, out result) || !VisProtocol.IsSupportedVersion(result.Version))
                {
                    return;
                }

                PendingRequest pending;
                if (!m_pending.TryResolve(result.RequestId, out pending))
                {
                    return;
                }

                // Items approved for the inventory are created here on the client,
                // limited to the quantity the server reported as delivered.
                SpawnRequest approved = ToRequest(pending);
                SpawnResult clientResult = new SpawnResult(result.Status, result.Delivered, result.Message);
                bool applyFailed = false;

                // Only successful item results with an inventory destination are created locally;
                // ground items and creatures were already spawned by the server.
                if (clientResult.Status == SpawnStatus.Ok
                    && approved != null
                    && approved.Destination == SpawnDestination.Inventory
                    && approved.Kind == SpawnKind.Item)
                {
                    clientResult = ApplyApprovedDelivery(result.RequestId, approved, result.Delivered);
                    applyFailed = clientResult.Status != SpawnStatus.Ok;
                }

                // The ack carries the client's own result, which includes a failed local delivery,
                // and is sent before listeners are notified.
                Acknowledge(result.RequestId, clientResult);
                ReportOutcome(new SpawnOutcome(result.RequestId, clientResult, approved) { ClientApplyFailed = applyFailed });
            }
            catch (Exception exception)
            {
                LogHandler(nameof(OnSpawnResult), exception);
            }
        }

        /// <summary>
        /// Returns DuplicateRequest when this id was already applied, PlayerUnavailable without an
        /// inventory, and otherwise the spawn service's result.
        /// </summary>
        private SpawnResult ApplyApprovedDelivery(string requestId, SpawnRequest approved, int approvedQuantity)
        {
            // Mark before creating so a server that resends after a lost ack cannot
            // duplicate the item this client already received.
            if (!m_pending.MarkApplied(requestId, Now()))
            {
                return SpawnResult.Failure(SpawnStatus.DuplicateRequest, "already applied");
            }

            Inventory inventory = LocalInventory();
            if (inventory == null)
            {
                return SpawnResult.Failure(SpawnStatus.PlayerUnavailable, "no inventory");
            }

            // The server's quantity is kept between one and the quantity this
            // client originally asked for.
            SpawnRequest copy = approved.Clone();
            // Example: the client asked for 10 and the server reports 25, so 10 are created; a
            // reported 0 still creates 1.
            copy.Quantity = UnityEngine.Mathf.Clamp(approvedQuantity, 1, approved.Quantity);

            // A zero position is passed because delivery targets the inventory given alongside it.
            SpawnResult applied = m_spawnService.Execute(copy, UnityEngine.Vector3.zero, inventory);
            if (applied.Status != SpawnStatus.Ok)
            {
                LogWarning?.Invoke($"client delivery failed for {requestId}: {applied.Status} ({applied.Message})");
                return applied;
            }

            LogInfo?.Invoke($"client delivered {requestId}: {approved.PrefabId} x{applied.DeliveredQuantity} to inventory");
            return applied;
        }

        private void Acknowledge(string requestId, SpawnResult result)
        {
            // Without a connection no ack is sent; the server's recorded result is unaffected.
            ZRpc rpc = m_clientRpc ?? ZNet.instance?.GetServerRPC();
            if (rpc == null)
            {
                return;
            }

            try
            {
                rpc.Invoke(VisProtocol.RpcClientAck, new object[] { VisCodec.EncodeAck(requestId, result) });
            }
            catch (Exception exception)
            {
                LogHandler(nameof(Acknowledge), exception);
            }
        }

        /// <summary>
        /// Checks run in order: kind permission, quantity range, level clamp, known position for
        /// ground delivery. The level is lowered on the request object itself, so the result echoes
        /// the clamped level.
        /// </summary>
        private SpawnResult HandleServerSide(ZNetPeer peer, SpawnRequest approved)
        {
            string peerName = PeerLabel(peer);
            bool senderIsAdmin = IsAdmin(peer);

            // Role check first: a non-granted player may not even perform a
            // valid spawn against the world.
            if (!AccessPolicy.IsKindAllowed(senderIsAdmin, approved.Kind))
            {
                string why = approved.Kind == SpawnKind.Creature
                    ? "creature spawning is not enabled for this player"
                    : "item spawning is not enabled for this player";
                LogWarning?.Invoke($"spawn refused: {peerName} is not permitted to spawn {approved.Kind}");
                return SpawnResult.Failure(SpawnStatus.NotPermitted, why);
            }

            // The quantity ceiling depends on the sender's role.
            int hardMax = approved.Kind == SpawnKind.Creature
                ? m_creatureSpawnService.MaxQuantityPerRequest
                : m_spawnService.MaxQuantityPerRequest;
            int maxQuantity = AccessPolicy.QuantityCap(senderIsAdmin, hardMax);
            // Example: a non-admin whose cap is 20 asks for 25, or any sender asks for 0, and the
            // request is refused before the world is touched.
            if (approved.Quantity < 1 || approved.Quantity > maxQuantity)
            {
                LogWarning?.Invoke($"spawn refused: quantity {approved.Quantity} is outside the allowed ceiling of {maxQuantity} for {peerName}");
                return SpawnResult.Failure(SpawnStatus.InvalidQuantity, "quantity out of range");
            }

            if (approved.Kind == SpawnKind.Creature)
            {
                // Lower the requested level to the sender's cap.
                int maxLevel = AccessPolicy.CreatureLevelCap(senderIsAdmin, m_creatureSpawnService.MaxCreatureLevel);
                if (approved.Level > maxLevel)
                {
                    approved.Level = maxLevel;
                }
            }

            Vector3 position = PeerPosition(peer);
            // A zero vector is how PeerPosition reports a missing character, so it is treated as
            // unknown here.
            if (approved.Destination == SpawnDestination.Ground && position == Vector3.zero)
            {
                LogWarning?.Invoke($"spawn refused: no character position for {peerName}");
                return SpawnResult.Failure(SpawnStatus.PlayerUnavailable, "player position unknown");
            }

            // The forward direction is always world forward, because the peer's facing is not
            // looked up.
            SpawnResult result = ExecuteForPeer(approved, position, Vector3.forward);

            if (result.IsSuccess)
            {
                string role = senderIsAdmin ? "admin" : "player";
                LogInfo?.Invoke($"spawn approved for {peerName} ({role}): {approved.PrefabId} x{result.DeliveredQuantity} "
                    + $"quality {approved.Quality} variant {approved.Variant} -> {approved.Destination}");
            }
            else
            {
                LogWarning?.Invoke($"spawn rejected for {peerName}: {approved.PrefabId} -> {result.Status} ({result.Message})");
            }

            return result;
        }

        /// <summary>
        /// Creatures spawn at the peer's position; ground items spawn there with no inventory;
        /// inventory items are only authorized.
        /// </summary>
        private SpawnResult ExecuteForPeer(SpawnRequest approved, Vector3 position, Vector3 forward)
        {
            if (approved.Kind == SpawnKind.Creature)
            {
                return m_creatureSpawnService.Execute(approved, position, forward);
            }

            // The server has no access to the client's inventory, so it only
            // authorizes the request and lets the client apply it locally.
            if (approved.Destination == SpawnDestination.Ground)
            {
                return m_spawnService.Execute(approved, position, null);
            }
            return m_spawnService.Authorize(approved);
        }

        private void SendResult(ZNetPeer peer, string requestId, SpawnResult result, SpawnRequest approved)
        {
            SendTo(peer, VisProtocol.RpcSpawnResult, VisCodec.EncodeResult(requestId, result, approved));
        }

        /// <summary>
        /// Does nothing when the peer or its rpc is null.
        /// </summary>
        private static void SendTo(ZNetPeer peer, string method, ZPackage pkg)
        {
            if (peer == null)
            {
                return;
            }
            peer.m_rpc?.Invoke(method, new object[] { pkg });
        }

        /// <summary>
        /// Matches on rpc reference equality; returns null for a sender that is no longer in the
        /// peer list.
        /// </summary>
        private static ZNetPeer FindPeer(ZRpc rpc)
        {
            List<ZNetPeer> peers = ZNet.instance?.GetPeers();
            if (peers == null || rpc == null)
            {
                return null;
            }
            for (int i = 0; i < peers.Count; i++)
            {
                if (peers[i] != null && peers[i].m_rpc == rpc)
                {
                    return peers[i];
                }
            }
            return null;
        }

        /// <summary>
        /// True when the peer's host name is on the server's admin list.
        /// The host/single-player session is implicitly its own authority and is
        /// not routed through here.
        /// </summary>
        private static bool IsAdmin(ZNetPeer peer)
        {
            // Any failure, including a missing socket or host name, yields false, so a peer is
            // never treated as admin by default.
            if (peer == null || ZNet.instance == null)
            {
                return false;
            }

            try
            {
                string hostName = peer.m_socket?.GetHostName();
                if (string.IsNullOrEmpty(hostName))
                {
                    return false;
                }
                // ZNet.instance here is on the server, so this reflects the live
                // admin list rather than a remote client's view of it.
                return ZNet.instance.IsAdmin(hostName);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Looks up the peer's character object through ZDOMan; zero means no character was found
        /// or the lookup threw.
        /// </summary>
        private static Vector3 PeerPosition(ZNetPeer peer)
        {
            try
            {
                ZDO zdo = ZDOMan.instance?.GetZDO(peer.m_characterID);
                return zdo != null ? zdo.GetPosition() : Vector3.zero;
            }
            catch (Exception)
            {
                return Vector3.zero;
            }
        }

        /// <summary>
        /// Prefers the socket host name and falls back to the uid as text. The ledger and
        /// m_peerKeys both use this key.
        /// </summary>
        private static string PeerKey(ZNetPeer peer)
        {
            try
            {
                string hostName = peer.m_socket?.GetHostName();
                return string.IsNullOrEmpty(hostName) ? peer.m_uid.ToString() : hostName;
            }
            catch (Exception)
            {
                return peer.m_uid.ToString();
            }
        }

        private static string PeerLabel(ZNetPeer peer)
        {
            return Truncate(PeerKey(peer));
        }

        /// <summary>
        /// Example: a 65-character key keeps its first 61 characters plus "...", 64 in all; 64
        /// characters or fewer pass through unchanged.
        /// </summary>
        private static string Truncate(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return "?";
            }
            return value.Length <= 64 ? value : value.Substring(0, 61) + "...";
        }

        private static Vector3 LocalPlayerPosition()
        {
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                return Vector3.zero;
            }
            return player.transform.position + player.transform.forward * 1.5f;
        }

        private static Vector3 LocalPlayerForward()
        {
            Player player = Player.m_localPlayer;
            return player == null ? Vector3.forward : player.transform.forward;
        }

        private static Inventory LocalInventory()
        {
            Humanoid humanoid = Player.m_localPlayer;
            return humanoid?.GetInventory();
        }

        /// <summary>
        /// Fields are copied unchanged; every limit is applied later, in HandleServerSide.
        /// </summary>
        private static SpawnRequest FromMessage(VisCodec.RequestMessage message)
        {
            return new SpawnRequest
            {
                RequestId = message.RequestId,
                PrefabId = message.PrefabId,
                Quantity = message.Quantity,
                Quality = message.Quality,
                Variant = message.Variant,
                Destination = message.Destination,
                Kind = message.Kind,
                Tamed = message.Tamed,
                Level = message.Level
            };
        }

        /// <summary>
        /// Enums are stored as int and byte in the pending entry; ToRequest casts them back.
        /// </summary>
        private static PendingRequest ToPending(SpawnRequest request)
        {
            return new PendingRequest
            {
                RequestId = request.RequestId,
                PrefabId = request.PrefabId,
                Quantity = request.Quantity,
                Quality = request.Quality,
                Variant = request.Variant,
                Destination = (int)request.Destination,
                Kind = (byte)request.Kind,
                Tamed = request.Tamed,
                Level = request.Level
            };
        }

        private static SpawnRequest ToRequest(PendingRequest pending)
        {
            return new SpawnRequest
            {
                RequestId = pending.RequestId,
                PrefabId = pending.PrefabId,
                Quantity = pending.Quantity,
                Quality = pending.Quality,
                Variant = pending.Variant,
                Destination = (SpawnDestination)pending.Destination,
                Kind = (SpawnKind)pending.Kind,
                Tamed = pending.Tamed,
                Level = pending.Level
            };
        }

        private void Report(string requestId, SpawnResult result, SpawnRequest request)
        {
            ReportOutcome(new SpawnOutcome(requestId, result, request));
        }

        /// <summary>
        /// A throwing subscriber is caught so it cannot abort a network callback; its message ends
        /// up in LastError.
        /// </summary>
        private void ReportOutcome(SpawnOutcome outcome)
        {
            try
            {
                OnOutcome?.Invoke(outcome);
            }
            catch (Exception exception)
            {
                LogHandler(nameof(OnOutcome), exception);
            }
        }

        private void LogHandler(string where, Exception error)
        {
            // Every handler failure overwrites LastError; the full exception goes to the Unity
            // log.
            m_lastError = error.Message;
            UnityEngine.Debug.LogWarning($"[VisualItemSpawner] {where} failed: {error}");
        }

        private static double Now()
        {
            // Uses real time since startup, which is not affected by the game's time scale, for
            // the timeout, retry and prune timing.
            return UnityEngine.Time.realtimeSinceStartupAsDouble;
        }
    }
}
