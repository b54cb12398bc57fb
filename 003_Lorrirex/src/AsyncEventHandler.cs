/*
 * Declares an awaitable event-handler shape: sender, EventArgs-derived args and an optional
 * cancellation token.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Lorrirex;

public delegate ValueTask AsyncEventHandler<in TSender, in TArgs>(
    TSender sender,
    TArgs args,
    CancellationToken cancellationToken = default)
    where TArgs : EventArgs;
