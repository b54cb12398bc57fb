// The call module CallInterop imports: the browser's WebRTC side of a call. Camera and microphone
// come from getUserMedia, a shared screen from getDisplayMedia; offers, answers, ICE candidates and
// media-state changes leave through .NET (SendRtcSignal) as RTC signal envelopes, and those of the
// peer come in through handleSignal. One call at a time, between two peers.

// RtcSignalType numbers (003 MessageModels.cs).
const CallAccepted = 1, Offer = 6, Answer = 7, IceCandidate = 8, MediaDirection = 12;

let client = null;      // { dotnet, local, localVideo, remoteVideo, iceServers }
let call = null;        // { sessionId, conversationId, remote, pc, localStream, camera, screen, screenStream, remoteStream }
let audioMuted = false;
let videoMuted = false;
let earlyCandidates = []; // candidates that came before their session's offer or answer
let queue = Promise.resolve(); // signals are handled one after another, in arrival order

function enqueue(work) {
    const run = queue.then(work);
    queue = run.catch(error => console.warn('lorrirex call:', error));
    return run;
}

export function createClient(dotnetRef, local, localVideo, remoteVideo, iceServers) {
    client = {
        dotnet: dotnetRef,
        local,
        localVideo,
        remoteVideo,
        iceServers: (iceServers || []).map(server => server.username ? server : { urls: server.urls })
    };
    attachMedia();
}

/** The caller's side once the peer has accepted: local media, then the offer. */
export function startPeerCall(options) {
    return enqueue(() => offer(options));
}

export function handleSignal(signalJson, options) {
    const signal = JSON.parse(signalJson);
    return enqueue(() => receive(signal, options || {}));
}

export function setMuted(audio, video) {
    audioMuted = audio;
    videoMuted = video;
    applyMuted();
    if (call) sendMediaState();
}

export async function startScreenShare() {
    if (!call || call.screen) return;
    call.screenStream = await navigator.mediaDevices.getDisplayMedia({ video: true });
    call.screen = call.screenStream.getVideoTracks()[0];
    call.screen.onended = () => stopScreenShare();
    await videoSender().replaceTrack(call.screen);
    attachMedia();
    sendMediaState();
}

export async function stopScreenShare() {
    if (!call || !call.screen) return;
    const screen = call.screen;
    call.screen = call.screenStream = null;
    screen.stop();
    await videoSender().replaceTrack(call.camera);
    attachMedia();
    sendMediaState();
}

export function endSession(sessionId, reason) {
    earlyCandidates = earlyCandidates.filter(signal => signal.sessionId !== sessionId);
    return enqueue(() => {
        if (call && call.sessionId !== sessionId) return;
        close();
        audioMuted = videoMuted = false;
    });
}

export function dispose() {
    close();
    audioMuted = videoMuted = false;
    client = null;
}

async function receive(signal, { answerWithVideo, withVideo }) {
    switch (signal.type) {
        case CallAccepted:
            return offer({ sessionId: signal.sessionId, conversationId: signal.conversationId, remote: signal.from, audio: true, video: withVideo });
        case Offer: {
            const pc = await begin(signal.sessionId, signal.conversationId, signal.from, true, answerWithVideo && withVideo);
            await pc.setRemoteDescription({ type: 'offer', sdp: signal.sdp });
            for (const transceiver of pc.getTransceivers()) {
                transceiver.direction = 'sendrecv';
                await transceiver.sender.replaceTrack(localTrack(transceiver.receiver.track.kind));
            }
            await pc.setLocalDescription(await pc.createAnswer());
            await send(Answer, { sdp: pc.localDescription.sdp });
            return addEarlyCandidates();
        }
        case Answer:
            if (!isCurrent(signal)) return;
            await call.pc.setRemoteDescription({ type: 'answer', sdp: signal.sdp });
            return addEarlyCandidates();
        case IceCandidate:
            if (isCurrent(signal) && call.pc.remoteDescription) return addCandidate(signal);
            earlyCandidates.push(signal);
            return;
        case MediaDirection: {
            if (!isCurrent(signal)) return;
            const media = signal.callOptions || {};
            await client.dotnet.invokeMethodAsync('OnRemoteMediaState', !!media.audio, !!media.video);
            return client.dotnet.invokeMethodAsync('OnRemoteScreenState', !!media.screenShare);
        }
    }
}

async function offer({ sessionId, conversationId, remote, audio, video }) {
    const pc = await begin(sessionId, conversationId, remote, audio, video);
    // A video transceiver is there even in a voice call, so a screen can be shared later
    // without a new offer.
    for (const kind of ['audio', 'video']) {
        pc.addTransceiver(localTrack(kind) || kind, { direction: 'sendrecv', streams: [call.localStream] });
    }
    await pc.setLocalDescription(await pc.createOffer());
    await send(Offer, { sdp: pc.localDescription.sdp });
}

/** The peer connection and local media of the session, made on its first offer or answer. */
async function begin(sessionId, conversationId, remote, audio, video) {
    if (call && call.sessionId === sessionId) return call.pc;
    close();
    const pc = new RTCPeerConnection({ iceServers: client.iceServers });
    const current = call = { sessionId, conversationId, remote, pc, localStream: null, camera: null, screen: null, screenStream: null, remoteStream: new MediaStream() };
    pc.onicecandidate = event => {
        if (event.candidate && call === current) {
            send(IceCandidate, { candidate: event.candidate.candidate, sdpMid: event.candidate.sdpMid, sdpMLineIndex: event.candidate.sdpMLineIndex });
        }
    };
    pc.ontrack = event => {
        current.remoteStream.addTrack(event.track);
        attachMedia();
    };
    pc.onconnectionstatechange = () => {
        if (call !== current || !client) return;
        client.dotnet.invokeMethodAsync('OnConnectionState', sessionId, pc.connectionState);
        if (pc.connectionState === 'connected') sendMediaState();
    };
    try {
        current.localStream = await navigator.mediaDevices.getUserMedia({ audio, video });
    } catch (error) {
        // Without a microphone or camera the call still receives the peer's media.
        console.warn('lorrirex call: no local media', error);
        current.localStream = new MediaStream();
    }
    current.camera = current.localStream.getVideoTracks()[0] || null;
    applyMuted();
    attachMedia();
    return pc;
}

function close() {
    if (!call) return;
    call.pc.close();
    call.localStream?.getTracks().forEach(track => track.stop());
    call.screen?.stop();
    call = null;
    for (const video of [client?.localVideo, client?.remoteVideo]) {
        if (video) video.srcObject = null;
    }
}

function isCurrent(signal) {
    return call !== null && call.sessionId === signal.sessionId;
}

function localTrack(kind) {
    return kind === 'video' ? call.camera : call.localStream.getAudioTracks()[0] || null;
}

function videoSender() {
    return call.pc.getTransceivers().find(transceiver => transceiver.receiver.track.kind === 'video').sender;
}

function addCandidate(signal) {
    return call.pc.addIceCandidate({ candidate: signal.candidate, sdpMid: signal.sdpMid, sdpMLineIndex: signal.sdpMLineIndex });
}

async function addEarlyCandidates() {
    const ready = earlyCandidates.filter(isCurrent);
    earlyCandidates = earlyCandidates.filter(signal => !isCurrent(signal));
    for (const signal of ready) await addCandidate(signal);
}

function applyMuted() {
    if (!call || !call.localStream) return;
    call.localStream.getAudioTracks().forEach(track => track.enabled = !audioMuted);
    if (call.camera) call.camera.enabled = !videoMuted;
    client?.dotnet.invokeMethodAsync('OnLocalMediaState', hasAudio(), hasVideo());
}

function hasAudio() {
    return call.localStream.getAudioTracks().some(track => track.enabled);
}

function hasVideo() {
    return !!call.camera && call.camera.enabled;
}

/** Tells the peer what it now gets from here: microphone, camera, shared screen. */
function sendMediaState() {
    if (!call || !call.localStream) return;
    send(MediaDirection, { callOptions: { audio: hasAudio(), video: hasVideo(), screenShare: !!call.screen } });
}

function send(type, fields) {
    return client.dotnet.invokeMethodAsync('SendRtcSignal', {
        sessionId: call.sessionId,
        conversationId: call.conversationId,
        type,
        from: client.local,
        to: call.remote,
        ...fields
    });
}

function attachMedia() {
    if (!call || !client) return;
    show(client.localVideo, call.screen ? call.screenStream : call.localStream);
    show(client.remoteVideo, call.remoteStream);
}

function show(video, stream) {
    if (!video || !stream || video.srcObject === stream) return;
    video.srcObject = stream;
    video.play().catch(() => {});
}
