// Helper functions that every transform script gets, run after jspath.js (window.JSPath) and before the script
// itself. No transform script here calls a helper, so this file defines none.
