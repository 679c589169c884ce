// Helper functions that every transform script gets, run after jspath.js (window.JSPath) and before the script
// itself. The product's helpers are not in the checkout and no code here calls one, so this file defines none.
