using System;
using System.Collections.Generic;

namespace Lorrirex.Client.Services;

/// <summary>
/// Sequence-ordered timeline for one chat client.
///
/// Server sequence numbers define chronology once known; creation time and message id only order optimistic
/// sends or defensive fallbacks before the server confirms a sequence.
/// </summary>
internal sealed class MessageTimeline
{
    private readonly Dictionary<string, ChatMessageViewModel> _byId = new(StringComparer.Ordinal);
    private readonly Dictionary<string, List<ChatMessageViewModel>> _byConversation = new(StringComparer.Ordinal);

    public static int Compare(ChatMessageViewModel left, ChatMessageViewModel right)
    {
        // Confirmed sequences come first; any message with a sequence sorts before one still
        // without a sequence.
        int comparison = (left.Sequence, right.Sequence) switch
        {
            (long l, long r) when l != r => l.CompareTo(r),
            (long, null) => -1,
            (null, long) => 1,
            _ => 0,
        };
        // Ties fall back to creation time, then ordinal message id, so two different messages
        // never compare equal.
        return comparison != 0 ? comparison : left.CreatedAt.CompareTo(right.CreatedAt) is 0
            ? string.CompareOrdinal(left.MessageId, right.MessageId)
            : left.CreatedAt.CompareTo(right.CreatedAt);
    }

    public bool TryGet(string messageId, out ChatMessageViewModel message)
        => _byId.TryGetValue(messageId, out message!);

    public bool Contains(string messageId) => _byId.ContainsKey(messageId);

    public int Count(string conversationId)
        => _byConversation.TryGetValue(conversationId, out List<ChatMessageViewModel>? list) ? list.Count : 0;

    public void Add(ChatMessageViewModel message)
    {
        // Adding an id that is already present replaces the index entry but inserts a second list
        // entry; callers must check Contains first.
        _byId[message.MessageId] = message;
        if (!_byConversation.TryGetValue(message.ConversationId, out List<ChatMessageViewModel>? list))
        {
            list = [];
            _byConversation[message.ConversationId] = list;
        }

        Insert(list, message);
    }

    public IReadOnlyList<ChatMessageViewModel> Snapshot(string conversationId)
        => _byConversation.TryGetValue(conversationId, out List<ChatMessageViewModel>? list)
            ? [.. list]
            : [];

    /// <summary>Newest known message in the timeline, or null when the conversation is empty.</summary>
    public ChatMessageViewModel? Newest(string conversationId)
        => _byConversation.TryGetValue(conversationId, out List<ChatMessageViewModel>? list) && list.Count > 0
            ? list[^1]
            : null;

    /// <summary>Smallest sequence number currently held in this timeline's window, or null when
    /// empty or every message is still a not-yet-confirmed optimistic send.</summary>
    public long? OldestSequence(string conversationId)
    {
        if (!_byConversation.TryGetValue(conversationId, out List<ChatMessageViewModel>? list))
        {
            return null;
        }

        long? oldest = null;
        foreach (ChatMessageViewModel message in list)
        {
            if (message.Sequence is long sequence && (oldest is null || sequence < oldest))
            {
                oldest = sequence;
            }
        }

        return oldest;
    }

    /// <summary>Largest sequence number currently held in this timeline's window, or null when
    /// empty or every message is still a not-yet-confirmed optimistic send.</summary>
    public long? NewestSequence(string conversationId)
    {
        if (!_byConversation.TryGetValue(conversationId, out List<ChatMessageViewModel>? list))
        {
            return null;
        }

        long? newest = null;
        foreach (ChatMessageViewModel message in list)
        {
            if (message.Sequence is long sequence && (newest is null || sequence > newest))
            {
                newest = sequence;
            }
        }

        return newest;
    }

    /// <summary>
    /// Only sequence changes move a message; the list stays sorted because the message is removed
    /// before Sequence changes and then reinserted.
    /// </summary>
    public void SetSequence(ChatMessageViewModel message, long sequence)
    {
        if (message.Sequence == sequence)
        {
            return;
        }

        if (!_byConversation.TryGetValue(message.ConversationId, out List<ChatMessageViewModel>? list))
        {
            message.Sequence = sequence;
            return;
        }

        // A message not held in its conversation list only gets the new value and is not added.
        int index = list.IndexOf(message);
        if (index < 0)
        {
            message.Sequence = sequence;
            return;
        }

        // Reposition the message at the place its confirmed sequence puts it.
        list.RemoveAt(index);
        message.Sequence = sequence;
        Insert(list, message);
    }

    /// <summary>Caps the loaded window to the newest <paramref name="keep"/> messages, dropping the
    /// oldest rest. Returns the number of messages dropped.</summary>
    public int TrimToNewest(string conversationId, int keep)
    {
        if (!_byConversation.TryGetValue(conversationId, out List<ChatMessageViewModel>? list) || list.Count <= keep)
        {
            return 0;
        }

        // The list is sorted oldest first, so the first drop entries are the oldest. For 250
        // messages and keep 200, the 50 oldest are removed.
        int drop = list.Count - keep;
        for (int i = 0; i < drop; i++)
        {
            _byId.Remove(list[i].MessageId);
        }

        list.RemoveRange(0, drop);
        return drop;
    }

    /// <summary>Removes every message matching <paramref name="predicate"/> from this timeline's
    /// window, keeping its id index in sync.</summary>
    public int RemoveWhere(string conversationId, Func<ChatMessageViewModel, bool> predicate)
    {
        if (!_byConversation.TryGetValue(conversationId, out List<ChatMessageViewModel>? list))
        {
            return 0;
        }

        // The id index is updated inside the predicate wrapper so both collections drop the same
        // messages.
        return list.RemoveAll(message =>
        {
            if (!predicate(message))
            {
                return false;
            }

            _byId.Remove(message.MessageId);
            return true;
        });
    }

    public void RemoveConversation(string conversationId)
    {
        if (!_byConversation.Remove(conversationId, out List<ChatMessageViewModel>? list))
        {
            return;
        }

        foreach (ChatMessageViewModel message in list)
        {
            _byId.Remove(message.MessageId);
        }
    }

    /// <summary>Forgets all messages held by the timeline.</summary>
    public void Clear()
    {
        _byId.Clear();
        _byConversation.Clear();
    }

    private static void Insert(List<ChatMessageViewModel> list, ChatMessageViewModel message)
    {
        // Most new messages are the newest, so appending avoids the binary search.
        if (list.Count == 0 || Compare(list[^1], message) <= 0)
        {
            list.Add(message);
            return;
        }

        int low = 0, high = list.Count;
        while (low < high)
        {
            int mid = low + ((high - low) / 2);
            // Using <= puts the new message after equal ones, keeping insertion order stable among
            // ties.
            if (Compare(list[mid], message) <= 0)
            {
                low = mid + 1;
            }
            else
            {
                high = mid;
            }
        }

        list.Insert(low, message);
    }
}
