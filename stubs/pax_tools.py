"""Part of the PAX terminal stand-in (pax.py): at power-on the terminal writes its state (identity, storage) to
RUN/pax-state.json, where the maker's tool stand-in bpa.exe (stubs/tools) reads and changes it."""
import os
from pax import RUN, load_state, save_state

if os.path.isdir(RUN) and not os.path.exists(os.path.join(RUN, "pax-state.json")):
    save_state(load_state())
