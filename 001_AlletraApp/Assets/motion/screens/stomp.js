// Screen "stomp": Keyword stomp: one word per beat, hard cuts.
K.scene((s, d) => {
  const words = K.list(d.words);
  M.fx.stomp(s, words, 0, { step: Math.max(0.25, (K.D - 0.2) / Math.max(1, words.length)) / (M.music.beat || 0.5) });
}, { full: true, exit: false });
