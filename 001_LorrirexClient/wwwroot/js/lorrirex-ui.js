// window.lorrirexUi: the DOM helpers the client's components call through IJSRuntime
// (ChatMessageList, MessageInput, MessageSearch, NotificationBridge).
(function () {
    const scrollState = new WeakMap();   // scroll region -> { listener, threshold, atBottom }
    const topObservers = new WeakMap();  // scroll region -> IntersectionObserver
    const inputState = new WeakMap();    // textarea -> { keydown, input, mentionOpen }
    let audio = null;

    function isNearBottom(el, threshold) {
        return el.scrollHeight - el.scrollTop - el.clientHeight <= threshold;
    }

    function resize(textarea) {
        // The stylesheet's max-height (if any) caps the growth.
        textarea.style.height = 'auto';
        textarea.style.height = textarea.scrollHeight + 'px';
    }

    window.lorrirexUi = {
        // Remembers whether the region is near its bottom, and tells .NET when the user scrolls back there.
        trackScroll(el, dotnetRef, threshold) {
            if (!el || scrollState.has(el)) return;
            const state = { threshold: threshold ?? 100, atBottom: true, listener: null };
            state.listener = () => {
                const atBottom = isNearBottom(el, state.threshold);
                if (atBottom && !state.atBottom) {
                    dotnetRef.invokeMethodAsync('OnReachedBottom');
                }
                state.atBottom = atBottom;
            };
            el.addEventListener('scroll', state.listener, { passive: true });
            scrollState.set(el, state);
        },

        untrackScroll(el) {
            const state = el && scrollState.get(el);
            if (!state) return;
            el.removeEventListener('scroll', state.listener);
            scrollState.delete(el);
        },

        // Scrolls to the bottom when forced or when the view was at the bottom before this render;
        // returns whether it did.
        stickToBottom(el, force) {
            if (!el) return false;
            const state = scrollState.get(el);
            const wasAtBottom = state ? state.atBottom : isNearBottom(el, 100);
            if (!force && !wasAtBottom) return false;
            el.scrollTop = el.scrollHeight;
            if (state) state.atBottom = true;
            return true;
        },

        // Keeps the visible messages still after older ones were added above them.
        keepScrollOffset(el, previousScrollHeight) {
            if (!el) return;
            el.scrollTop += el.scrollHeight - previousScrollHeight;
        },

        getScrollHeight(el) {
            return el ? el.scrollHeight : 0;
        },

        scrollToMessage(el, elementId) {
            const target = el && el.querySelector('#' + CSS.escape(elementId));
            if (target) target.scrollIntoView({ block: 'center' });
        },

        // Calls OnNearTop whenever the sentinel above the oldest message comes into view.
        observeTop(sentinel, el, dotnetRef) {
            if (!sentinel || !el) return;
            window.lorrirexUi.unobserveTop(el);
            const observer = new IntersectionObserver(entries => {
                if (entries.some(entry => entry.isIntersecting)) {
                    dotnetRef.invokeMethodAsync('OnNearTop');
                }
            }, { root: el });
            observer.observe(sentinel);
            topObservers.set(el, observer);
        },

        unobserveTop(el) {
            const observer = el && topObservers.get(el);
            if (!observer) return;
            observer.disconnect();
            topObservers.delete(el);
        },

        // Enter sends (Shift+Enter is a new line); while the mention popup is open its keys go to OnMentionKey.
        bindMessageInput(textarea, dotnetRef) {
            if (!textarea || inputState.has(textarea)) return;
            const state = { mentionOpen: false };
            state.keydown = e => {
                if (e.isComposing) return;
                if (state.mentionOpen && ['ArrowUp', 'ArrowDown', 'Enter', 'Tab', 'Escape'].includes(e.key)) {
                    e.preventDefault();
                    dotnetRef.invokeMethodAsync('OnMentionKey', e.key);
                } else if (e.key === 'Enter' && !e.shiftKey) {
                    e.preventDefault();
                    dotnetRef.invokeMethodAsync('SubmitFromKeyboard');
                }
            };
            state.input = () => resize(textarea);
            textarea.addEventListener('keydown', state.keydown);
            textarea.addEventListener('input', state.input);
            inputState.set(textarea, state);
            resize(textarea);
        },

        unbindMessageInput(textarea) {
            const state = textarea && inputState.get(textarea);
            if (!state) return;
            textarea.removeEventListener('keydown', state.keydown);
            textarea.removeEventListener('input', state.input);
            inputState.delete(textarea);
        },

        setMentionPopupOpen(textarea, open) {
            const state = textarea && inputState.get(textarea);
            if (state) state.mentionOpen = !!open;
        },

        focusEnd(el) {
            if (!el) return;
            el.focus();
            const end = el.value.length;
            el.setSelectionRange(end, end);
        },

        resizeMessageInput(textarea) {
            if (textarea) resize(textarea);
        },

        // A short beep for a new message.
        playPing() {
            audio = audio || new AudioContext();
            const oscillator = audio.createOscillator();
            const gain = audio.createGain();
            const now = audio.currentTime;
            oscillator.frequency.value = 880;
            gain.gain.setValueAtTime(0.2, now);
            gain.gain.exponentialRampToValueAtTime(0.001, now + 0.2);
            oscillator.connect(gain).connect(audio.destination);
            oscillator.start(now);
            oscillator.stop(now + 0.2);
        },
    };
})();
