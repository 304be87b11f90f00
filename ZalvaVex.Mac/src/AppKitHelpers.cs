/*
 * Declares which buttons an alert offers and which answer it returns.
 */
using AppKit;

namespace ZalvaVex.Mac {
    public enum AlertButtons {
        OK,
        YesNo
    }

    public enum AlertResult {
        OK,
        Yes,
        No
    }
}
